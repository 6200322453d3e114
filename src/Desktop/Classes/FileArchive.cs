using System;
using System.Collections.Generic;

namespace Desktop.Classes
{
    /// <summary>
    /// Written with BinaryFormatter, so FileObject and Version must be serializable too.
    /// </summary>
    [Serializable()]
    public class FileArchive
    {
        public List<FileObject> Files;
        private string m_Path;
        public Version swVersion;

        public void Compress()
        {
        }

        public FileArchive()
        {
            this.Files = new List<FileObject>();
        }

        public FileArchive(String path)
        {
            this.m_Path = path;
            this.Files = new List<FileObject>();
        }

        public void Open()
        {
        }

        /// <summary>
        /// Saves this object to m_Path, which only the path constructor sets; compressing rewrites
        /// the same path as GZip data.
        /// </summary>
        public void Save(bool compress)
        {
            System.IO.Stream stream = System.IO.File.Open(this.m_Path, System.IO.FileMode.Create);
            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bformatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            bformatter.Serialize(stream, this);
            stream.Close();

            if (compress)
            {
                String tmpPath = this.m_Path + ".tmp";

                // File.Move fails when the target exists, so a stale temp file is removed first.
                if (System.IO.File.Exists(tmpPath))
                {
                    System.IO.File.Delete(tmpPath);
                }

                System.IO.File.Move(this.m_Path, tmpPath);

                System.IO.FileStream fs;
                System.IO.FileInfo fi = new System.IO.FileInfo(tmpPath);

                byte[] bytes = System.IO.File.ReadAllBytes(tmpPath);

                // Create the compressed file. 
                fs = new System.IO.FileStream(this.m_Path, System.IO.FileMode.Create);
                System.IO.Compression.GZipStream Compress =
                    new System.IO.Compression.GZipStream(fs,
                    System.IO.Compression.CompressionMode.Compress);

                // Copy the source file into the compression stream.
                Compress.Write(bytes, 0, bytes.Length);
                // The GZip stream must be closed before the file stream, or the GZip trailer is
                // not written.
                Compress.Close();
                fs.Close();

                System.IO.FileInfo fiCompressed = new System.IO.FileInfo(this.m_Path);

                Console.WriteLine("Compressed {0} from {1} to {2} bytes.", fi.Name, fi.Length.ToString(), fiCompressed.Length.ToString());
                System.IO.File.Delete(tmpPath);
            }
        }
    }
}
