/*
 * Stores a list of FileObject entries and a Version in the file at m_Path using BinaryFormatter,
 * optionally gzipped. Save serializes this whole object, then Compress moves the file to a ".tmp"
 * sibling, reads it into memory, writes GZip output back to the original path and deletes the temp
 * file. Open checks the first two bytes for the GZip signature to decide whether to decompress
 * before deserializing, then copies Files and swVersion into this instance. m_Path is set only by
 * the path constructor, so that one must be used before Open, Save or Compress.
 */
using System;
using System.Collections.Generic;

namespace Desktop.Classes
{
    /// <summary>
    /// Required so BinaryFormatter in Save and Open accepts this type.
    /// </summary>
    [Serializable()]
    public class FileArchive
    {
        public List<FileObject> Files;
        private string m_Path;
        public Version swVersion;

        /// <summary>
        /// Rewrites the file at m_Path as GZip data.
        /// </summary>
        public void Compress()
        {
            String tmpPath = this.m_Path + ".tmp";

            if (System.IO.File.Exists(tmpPath))
            {
                // A leftover temp file is removed first because File.Move throws when the
                // destination already exists.
                System.IO.File.Delete(tmpPath);
            }

            // Moving the uncompressed file aside frees m_Path so the compressed output can be
            // created under the same name.
            System.IO.File.Move(this.m_Path, tmpPath);

            System.IO.FileStream fs;
            System.IO.FileInfo fi = new System.IO.FileInfo(tmpPath);

            // The whole uncompressed file is read into memory before any output is written.
            byte[] bytes = System.IO.File.ReadAllBytes(tmpPath);

            // Create the compressed file. 
            fs = new System.IO.FileStream(this.m_Path, System.IO.FileMode.Create);
            System.IO.Compression.GZipStream gzip =
                new System.IO.Compression.GZipStream(fs,
                System.IO.Compression.CompressionMode.Compress);

            // Copy the source file into the compression stream.
            gzip.Write(bytes, 0, bytes.Length);
            // Closing the GZip stream before fs flushes its final compressed block and trailer
            // into the file.
            gzip.Close();
            fs.Close();

            // The size is read only after both streams are closed, so it reflects the finished
            // compressed file.
            System.IO.FileInfo fiCompressed = new System.IO.FileInfo(this.m_Path);

            Console.WriteLine("Compressed {0} from {1} to {2} bytes.", fi.Name, fi.Length.ToString(), fiCompressed.Length.ToString());
            System.IO.File.Delete(tmpPath);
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

        /// <summary>
        /// Reads back from m_Path what Save wrote there, compressed or not.
        /// </summary>
        public void Open()
        {
            System.IO.Stream stream = System.IO.File.OpenRead(this.m_Path);
            // A GZip file starts with the bytes 0x1F 0x8B.
            bool compressed = stream.ReadByte() == 0x1F && stream.ReadByte() == 0x8B;
            // Rewinds because the check consumed one or two bytes (only one when the first byte is
            // not 0x1F), so deserialization starts at byte zero either way.
            stream.Position = 0;
            if (compressed)
            {
                stream = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Decompress);
            }
            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bformatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            FileArchive fa = (FileArchive)bformatter.Deserialize(stream);
            stream.Close();
            // Only Files and swVersion are copied from the loaded object; this instance keeps its
            // own m_Path.
            this.Files = fa.Files;
            this.swVersion = fa.swVersion;
        }

        public void Save(bool compress)
        {
            // FileMode.Create truncates an existing file, so an earlier save is overwritten in
            // full.
            System.IO.Stream stream = System.IO.File.Open(this.m_Path, System.IO.FileMode.Create);
            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bformatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            bformatter.Serialize(stream, this);
            stream.Close();

            if (compress)
            {
                // Compress rereads the file that was just written and closed.
                Compress();
            }
        }
    }
}
