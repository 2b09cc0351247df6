/*
 * Packs several named streams into one in-memory ZIP archive and returns it rewound to the start.
 * The caller owns the returned stream and must dispose it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Resto.Front.Api.ZenbeNo.LogSender.Helpers
{
    public class ZipArchiveCreator
    {
        public static Stream CreateStream(IEnumerable<(Func<Stream> getStream, string fileLogName)> streams)
        {
            var ms = new MemoryStream();
            // leaveOpen is true so the MemoryStream outlives the archive, and the archive must be
            // disposed before the rewind, because disposal writes the ZIP directory.
            using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                foreach (var stream in streams)
                {
                    // Each source stream is opened only when its entry is written and is disposed
                    // right after the copy.
                    using var fileStream = stream.getStream();
                    CreateArchiveEntry(archive, stream.fileLogName, fileStream);
                }
            }
            ms.Position = 0;
            return ms;
        }

        private static void CreateArchiveEntry(ZipArchive archive, string fileLogName, Stream stream)
        {
            using var entryStream = archive.CreateEntry(fileLogName, CompressionLevel.Optimal).Open();
            stream.CopyTo(entryStream);
        }
    }
}
