/*
 * Tests QueryManager's record store and field index. The tests cover adding; selecting by id, by
 * type or by field value in both object and JSON form; Set; DeleteObject; FreeSomeMemory; and
 * reopening the same files with the new-store flag false. Item is the stored record type, and
 * queries name it "Tests.Item". xUnit creates a new StoreTests for each test, so each test has its
 * own dir and no two tests share files.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BerserkDB;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The public fields hold the record's data. The JSON asserts show them in declaration order,
    /// Name then Size.
    /// </summary>
    public class Item
    {
        public string Name;
        public int Size;
    }

    /// <summary>
    /// 001_BerserkDB through QueryManager, set up as BerserkDBTest sets it up (index on, index
    /// quote 50, index PQuote 0), in a folder of its own.
    /// </summary>
    public class StoreTests
    {
        readonly string dir = Folder.New();
        /// <summary>
        /// The namespace-qualified name of Item, which type and field queries take as their key.
        /// </summary>
        const string type = "Tests.Item";

        /// <summary>
        /// Only newdb, quote and pquote vary between tests. Index quote 50, index PQuote 0 and the
        /// index switch stay fixed, as the summary states.
        /// </summary>
        QueryManager Open(bool newdb, int quote = 1, double pquote = 0.4)
        {
            return new QueryManager(quote, Path.Combine(dir, "md.zip"), newdb, pquote, Path.Combine(dir, "index.zip"), 50, Path.Combine(dir, "imd.zip"), 0, true);
        }

        static string Name(ExternalObject o)
        {
            return ((Item)o.Data).Name;
        }

        [Fact]
        public void AddThenSelectByIdTypeAndFieldInBothForms()
        {
            QueryManager db = Open(true);
            long a = db.AddObject(new Item { Name = "a", Size = 1 });
            long b = db.AddObject(new Item { Name = "b", Size = 2 });

            Assert.Equal("a", Name(db.Select(a)));
            Assert.Equal("{\"Name\":\"b\",\"Size\":2}", db.SelectJSON(b).Data);
            // Type queries return ids in the order the records were added.
            Assert.Equal(new[] { a, b }, db.Select(type).Select(o => o.ID));
            Assert.Equal(new[] { a, b }, db.SelectJSON(type).Select(o => o.ID));
            Assert.Equal(new[] { b }, db.Select(type, "Name", "b").Select(o => o.ID));
            Assert.Equal(new[] { a }, db.SelectJSON(type, "Size", 1).Select(o => o.ID));
        }

        [Fact]
        public void SetAndDeleteObjectUpdateRecordAndIndex()
        {
            QueryManager db = Open(true);
            long a = db.AddObject(new Item { Name = "a", Size = 1 });
            long b = db.AddObject(new Item { Name = "b", Size = 2 });

            // Set replaces both the stored object and its index entries: the old Name "a" no
            // longer matches, and the new "c" does.
            db.Set(a, new Item { Name = "c", Size = 3 });
            Assert.Equal("c", Name(db.Select(a)));
            Assert.Empty(db.Select(type, "Name", "a"));
            Assert.Equal(new[] { a }, db.Select(type, "Name", "c").Select(o => o.ID));

            db.DeleteObject(b);
            // Asking for a deleted id by id throws KeyNotFoundException, while type and field
            // queries just leave that record out.
            Assert.Throws<KeyNotFoundException>(() => db.Select(b));
            Assert.Equal(new[] { a }, db.Select(type).Select(o => o.ID));
            Assert.Empty(db.Select(type, "Size", 2));
        }

        [Fact]
        public void DeleteKeepsTheOtherRecordsOfItsPageAfterReopen()
        {
            // Quote 3 here, with three records added before the first is deleted and the store is
            // closed.
            QueryManager db = Open(true, 3);
            long a = db.AddObject(new Item { Name = "a" });
            long b = db.AddObject(new Item { Name = "b" });
            long c = db.AddObject(new Item { Name = "c" });
            db.DeleteObject(a);
            db.Dispose();

            db = Open(false, 3);
            Assert.Equal("b", Name(db.Select(b)));
            Assert.Equal("c", Name(db.Select(c)));
            Assert.Throws<KeyNotFoundException>(() => db.Select(a));
        }

        [Fact]
        public void FreeSomeMemoryAfterDeleteThenSelectsEveryRecordLeft()
        {
            QueryManager db = Open(true);
            // Ten records, named n0 to n9 with Size 0 to 9, so nine are left after ids[0] is
            // deleted.
            List<long> ids = Enumerable.Range(0, 10).Select(i => db.AddObject(new Item { Name = "n" + i, Size = i })).ToList();
            db.DeleteObject(ids[0]);

            db.FreeSomeMemory();

            for (int i = 1; i < 10; i++)
                Assert.Equal("n" + i, Name(db.Select(ids[i])));
            Assert.Equal(9, db.Select(type).Count);
        }

        [Fact]
        public void RecordsAndFieldIndexSurviveReopenAcrossSessions()
        {
            QueryManager db = Open(true);
            long a = db.AddObject(new Item { Name = "a", Size = 1 });
            db.Dispose();

            db = Open(false);
            // The second session adds b to a store that already holds a. The third session must
            // then find a from the first session and b from the second, by id and by both fields.
            long b = db.AddObject(new Item { Name = "b", Size = 2 });
            db.Dispose();

            db = Open(false);
            Assert.Equal("a", Name(db.Select(a)));
            Assert.Equal("{\"Name\":\"b\",\"Size\":2}", db.SelectJSON(b).Data);
            Assert.Equal(2, db.Select(type).Count);
            Assert.Equal(new[] { b }, db.Select(type, "Name", "b").Select(o => o.ID));
            Assert.Equal(new[] { a }, db.Select(type, "Size", 1).Select(o => o.ID));
        }

        [Fact]
        public void NullFieldsAreIndexedFoundAndDeleted()
        {
            QueryManager db = Open(true);
            // Name is left null. The null value is still indexed, and a query for null finds it.
            long a = db.AddObject(new Item { Size = 1 });
            long b = db.AddObject(new Item { Name = "b", Size = 2 });

            Assert.Equal(new[] { a, b }, db.Select(type).Select(o => o.ID));
            Assert.Equal(new[] { a }, db.Select(type, "Name", null).Select(o => o.ID));
            db.DeleteObject(a);
            Assert.Equal(new[] { b }, db.Select(type).Select(o => o.ID));
        }

        [Fact]
        public void SetToATypeOfAnotherAssemblyShowsInJsonAndSurvivesReopen()
        {
            QueryManager db = Open(true, 10);
            long a = db.AddObject("text");
            Assert.Equal("\"text\"", db.SelectJSON(a).Data);

            // The record changes type from System.String to Tests.Item, a type from the tests
            // assembly. The reopen below must rebuild it as an Item and find it in the index by
            // Size.
            db.Set(a, new Item { Name = "x", Size = 5 });
            Assert.Equal("{\"Name\":\"x\",\"Size\":5}", db.SelectJSON(a).Data);
            db.Dispose();

            db = Open(false, 10);
            Assert.Equal("x", Name(db.Select(a)));
            Assert.Equal(new[] { a }, db.Select(type, "Size", 5).Select(o => o.ID));
        }

        [Fact]
        public void QueriesWithNoMatchAnswerEmptyLists()
        {
            QueryManager db = Open(true);
            db.AddObject(new Item { Name = "a", Size = 1 });

            // An unknown type or an unmatched value gives an empty list, not the exception that an
            // unknown id gives.
            Assert.Empty(db.Select("Tests.Missing"));
            Assert.Empty(db.SelectJSON("Tests.Missing"));
            Assert.Empty(db.Select(type, "Name", "z"));
            Assert.Empty(db.SelectJSON(type, "Size", 9));
        }
    }
}
