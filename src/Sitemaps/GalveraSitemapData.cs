/*
 * Stored sitemap record: its type, the generated bytes and the UTC modification time.
 */
using System;

namespace Galvera.Sitemaps
{
    public class GalveraSitemapData
    {
        public int Id { get; set; }
        public string Type { get; set; }
        public byte[] Data { get; set; }
        public DateTime ModifiedUtc { get; set; }
    }
}
