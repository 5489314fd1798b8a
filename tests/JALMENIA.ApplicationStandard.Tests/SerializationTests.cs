/*
 * A Catalog with a non-ASCII name and a SortedListSerializable is round-tripped through
 * Serialization's Serialize, Save and Deserialize via a temp file. The test checks that the text
 * survives and that the list comes back sorted by key.
 */
using System.IO;
using JALMENIA.ApplicationStandard.Util.Serialization;
using Xunit;

namespace JALMENIA.ApplicationStandard.Tests
{
    public class Catalog
    {
        public string Name { get; set; }

        public SortedListSerializable<string, int> Stock { get; set; }
    }

    public class SerializationTests
    {
        [Fact]
        public void SerializeSaveDeserialize_RoundTripsObjectWithSortedList()
        {
            // "Ação" checks that non-ASCII characters survive being written to and read from the
            // file.
            Catalog catalog = new Catalog { Name = "Ação", Stock = new SortedListSerializable<string, int>() };
            catalog.Stock.Add("pens", 12);
            // The items are added out of key order, so the expected "books", "pens" order shows
            // the list is sorted by key, with the values kept paired.
            catalog.Stock.Add("books", 3);
            string file = Path.GetTempFileName();
            Serialization serialization = new Serialization();

            serialization.Save(file, serialization.Serialize(catalog));
            Catalog read = (Catalog)serialization.Deserialize(file, typeof(Catalog));

            Assert.Equal("Ação", read.Name);
            Assert.Equal(new[] { "books", "pens" }, read.Stock.Keys);
            Assert.Equal(new[] { 3, 12 }, read.Stock.Values);
            File.Delete(file);
        }
    }
}
