/*
 * Handles assemblies shipped as embedded resources. Load reads a resource's bytes and tries to
 * load them as a managed assembly into a shared static dictionary keyed by full name. When loading
 * fails, it writes the bytes to a file in the current directory unless a copy with the same SHA1
 * hash is already there. Get looks names up in that dictionary, and Remove deletes an extracted
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace SQLite_MergeTool
{
    public class EmbeddedAssembly
    {
        /// <summary>
        /// Null until the first Load; Get treats null and empty alike and returns null.
        /// </summary>
        static Dictionary<string, Assembly> dic = null;

        public static void Load(string embeddedResource, string fileName)
        {
            if (dic == null)
                dic = new Dictionary<string, Assembly>();

            byte[] ba = null;
            Assembly asm = null;

            using (Stream stm = Assembly.GetExecutingAssembly().GetManifestResourceStream(embeddedResource))
            {
                if (stm == null) //into resources not found
                {
                    throw new Exception(embeddedResource + " is not found in Embedded Resources.");
                }

                // The whole stream is read into one buffer, which is used both for loading and, if
                // that fails, for hashing and writing to disk.
                ba = new byte[(int)stm.Length];
                stm.Read(ba, 0, (int)stm.Length);

                try
                {
                    // Bytes that are not a managed assembly, such as a native library, make
                    // Assembly.Load throw, and the empty catch sends control on to the file
                    // extraction below. A second Load of the same managed assembly makes Add throw
                    // on the duplicate key, with the same outcome.
                    asm = Assembly.Load(ba);
                    dic.Add(asm.FullName, asm);
                    return; //managed dll is loaded from memory
                }
                catch
                {
                }
            }


            bool fileOk = false;
            string tempFile = "";

            using (SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider())
            {
                string fileHash = BitConverter.ToString(sha1.ComputeHash(ba)).Replace("-", string.Empty);
                tempFile = Path.Combine(Directory.GetCurrentDirectory(), fileName);

                if (File.Exists(tempFile))
                {
                    byte[] bb = File.ReadAllBytes(tempFile);

                    string fileHash2 = BitConverter.ToString(sha1.ComputeHash(bb)).Replace("-", string.Empty);

                    if (fileHash == fileHash2) //If embedded resource is same as extracted file
                    {
                        fileOk = true;
                    }
                    else
                    {
                        fileOk = false;
                    }
                }
                else
                {
                    fileOk = false;
                }
            }

            //If embedded resource is not same as extracted file, Delete old and write the new one.
            if (!fileOk)
            {
                File.WriteAllBytes(tempFile, ba);
            }
        }

        public static void Remove(string fileName)
        {
            string tempFile = Path.Combine(Directory.GetCurrentDirectory(), fileName);

            if (File.Exists(tempFile))
                File.Delete(tempFile);
        }

        public static Assembly Get(string assemblyFullName)
        {
            if (dic == null || dic.Count == 0)
                return null;

            if (dic.ContainsKey(assemblyFullName))
            {
                return dic[assemblyFullName];
            }
            else
            {
                return null;
            }
        }
    }
}
