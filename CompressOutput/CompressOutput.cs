/*
 * Packs the top-level files of a folder into one gzip archive and unpacks them again. Compress
 * reads each file's name and bytes into a FileItem, serializes the whole list with
 * BinaryFormatter, and gzips the result into the output file. Uncompress reverses these steps. It
 * gunzips the archive into memory, deserializes through FileItemBinder, which admits only the
 * list, item and byte types, and writes each entry only after ResolveEntryPath places it inside
 * the target folder. The archive is deleted only when no entry raised an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO.Compression;

namespace CompressOutput
{
    public class CompressData
    {
        public static void Compress(string FolderPath, string OutputFileName)
        {
            List<FileItem> lsFileItem = new List<FileItem>();
                
            // When the folder does not exist, nothing is written and no error is raised.
            if (Directory.Exists(FolderPath))
            {
                // GetFiles without a search option returns top-level files only, so subfolders are
                // not archived and entries keep bare file names.
                List<string> filelist = Directory.GetFiles(FolderPath).ToList(); // Fileを全部取り出す
                foreach (string str in filelist)
                {
                    FileItem item = new FileItem();
                    item.FileName = Path.GetFileName(str);
                    item.m_Bytes = File.ReadAllBytes(str).ToList();
                    lsFileItem.Add(item);
                }

                MemoryStream ms = new MemoryStream();
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(ms, lsFileItem);
                ms.Position = 0;
                
                // Any exception while creating or writing the archive is caught and discarded, so
                // the caller always sees a normal return.
                try
                {
                    FileStream fs = new FileStream(OutputFileName, System.IO.FileMode.Create);
                    GZipStream compStream = new GZipStream(fs, System.IO.Compression.CompressionMode.Compress);
                    compStream.Write(ms.ToArray(), 0, (int)ms.Length);

                    // Closing the GZipStream flushes the remaining compressed data and the gzip
                    // footer, so it must come before the archive is considered complete.
                    compStream.Close();
                    fs.Close();
                }
                catch (Exception)
                {
                }
            }
        }


        public static void Uncompress(string FileName, string FolderPath)
        {
            // A missing archive makes the method return without doing anything.
            if (File.Exists(FileName))
            {

                byte[] inputData = File.ReadAllBytes(FileName);
                MemoryStream ms = new MemoryStream(inputData);
                GZipStream compStream = new GZipStream(ms, System.IO.Compression.CompressionMode.Decompress);
                MemoryStream outputStream = new MemoryStream();


                // Reads decompressed data in chunks of up to 65535 bytes until Read returns 0. For
                // example, 150000 bytes could arrive as 65535, 65535 and 18930, followed by 0.
                Int32 size = 0;
                byte[] data = new byte[65535];
                do
                {
                    size = compStream.Read(data, 0, data.Length);
                    if (size > 0)
                    {
                        outputStream.Write(data, 0, size);
                    }
                } while (size > 0);


                compStream.Close();

                // Writing left the position at the end, and Deserialize reads from the current
                // position.
                outputStream.Position = 0;
                List<FileItem> outlsFileItem = new List<FileItem>();
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Binder = new FileItemBinder();
                outlsFileItem = (List<FileItem>)formatter.Deserialize(outputStream);

                Exception failure = null;
                for (int i = 0; i < outlsFileItem.Count; i++)
                {
                    // A failure on one entry does not stop the rest; it is thrown after the loop.
                    try
                    {
                        string targetPath = ResolveEntryPath(FolderPath, outlsFileItem[i].FileName);
                        // An entry that resolves outside the folder is skipped without error.
                        if (targetPath == null)
                        {
                            continue;
                        }
                        FileStream fs = new FileStream(targetPath, System.IO.FileMode.Create);
                        fs.Write(outlsFileItem[i].m_Bytes.ToArray<byte>(), 0, outlsFileItem[i].m_Bytes.Count);
                        fs.Close();
                    }
                    catch (Exception exception)
                    {
                        // Only the last exception is kept, and earlier ones are overwritten.
                        failure = exception;
                    }
                }
                if (failure != null)
                {
                    // The archive stays, so the next call can retry.
                    throw failure;
                }
                try
                {
                    // The archive is deleted even when some entries were skipped.
                    File.Delete(FileName);
                }
                catch (Exception)
                {

                }
            }

        }

        /// <summary>
        /// Returns the absolute path of fileName under folderPath, or null when it lands elsewhere.
        /// The trailing separator keeps "out" from matching "output". For example, folder "data"
        /// with name "..\a.txt" resolves beside data, fails the prefix test, and returns null. The
        /// comparison ignores case.
        /// </summary>
        private static string ResolveEntryPath(string folderPath, string fileName)
        {
            string baseFolder = Path.GetFullPath(string.IsNullOrEmpty(folderPath) ? "." : folderPath);
            if (!baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseFolder += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(Path.Combine(folderPath, fileName));
            return fullPath.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase) ? fullPath : null;
        }
    }


    internal sealed class FileItemBinder : SerializationBinder
    {
        private static readonly Type[] AllowedTypes =
        {
            typeof(List<FileItem>),
            typeof(FileItem),
            typeof(FileItem[]),
            typeof(List<byte>),
            typeof(byte[])
        };

        public override Type BindToType(string assemblyName, string typeName)
        {
            // Names that cannot be resolved or are not in AllowedTypes throw, which aborts
            // Uncompress before any file is written.
            Type type = Type.GetType(typeName + ", " + assemblyName, false);
            if (type == null || Array.IndexOf(AllowedTypes, type) < 0)
            {
                throw new SerializationException("Unexpected type in archive: " + typeName);
            }
            return type;
        }
    }


    /// <summary>
    /// One archive entry holds a file name and its contents, stored as a List&lt;byte&gt;.
    /// </summary>
    [Serializable]
    public class FileItem
    {
        public string FileName = "";
        public System.Collections.Generic.List<byte> m_Bytes = new System.Collections.Generic.List<byte>();
    }
}
