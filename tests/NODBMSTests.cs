/*
 * Exercises NODBMS directly. Two tests store records through QueryManager, dispose it, then open a
 * new QueryManager over the same files with the third argument false, to check that records and
 * their field index come back. A third test checks a Page's Prob after a delete. Each test gets
 * its paths from Folder.New.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NODBMS;
using Xunit;

namespace Tests
{
    public class NODBMSTests
    {
        [Fact]
        public void RoundTripThroughQueryManager()
        {
            string dir = Folder.New();
            // The arguments are in the same order StoreTests.Open uses: quote, md.zip, the
            // new-store flag, PQuote, index.zip, index quote, imd.zip, index PQuote and the index
            // switch.
            QueryManager db = new QueryManager(1, Path.Combine(dir, "md.zip"), true, 0.4, Path.Combine(dir, "index.zip"), 50, Path.Combine(dir, "imd.zip"), 0, true);
            // A ValueTuple has public fields and is found by Type.GetType, as the reload needs.
            long id = db.AddObject(("a", 1));

            Assert.Equal(("a", 1), db.Select(id).Data);
            Assert.Equal(new[] { id }, db.Select(typeof((string, int)).FullName).Select(o => o.ID));
            Assert.Equal(new[] { id }, db.Select(typeof((string, int)).FullName, "Item1", "a").Select(o => o.ID));
            db.Dispose();

            // These are the same paths with the new-store flag false, so this QueryManager reads
            // what the first one wrote before its Dispose.
            db = new QueryManager(1, Path.Combine(dir, "md.zip"), false, 0.4, Path.Combine(dir, "index.zip"), 50, Path.Combine(dir, "imd.zip"), 0, true);
            Assert.Equal(("a", 1), db.Select(id).Data);
        }

        [Fact]
        public void DeleteFreeAndReopenKeepTheOtherRecordsAndTheirIndex()
        {
            string dir = Folder.New();
            // This test uses quote 2, PQuote 1 and index quote 1, unlike the first test.
            QueryManager db = new QueryManager(2, Path.Combine(dir, "md.zip"), true, 1, Path.Combine(dir, "index.zip"), 1, Path.Combine(dir, "imd.zip"), 0, true);
            long a = db.AddObject(new Item { Size = 1 });
            long b = db.AddObject(new Item { Name = "b", Size = 2 });
            long c = db.AddObject(new Item { Name = "c", Size = 3 });
            // The JSON lists c's fields in Item's declaration order, Name before Size.
            Assert.Equal("{\"Name\":\"c\",\"Size\":3}", db.SelectJSON(c).Data);

            db.DeleteObject(a);
            db.FreeSomeMemory();
            Assert.Equal("b", ((Item)db.Select(b).Data).Name);
            db.Dispose();

            db = new QueryManager(2, Path.Combine(dir, "md.zip"), false, 1, Path.Combine(dir, "index.zip"), 1, Path.Combine(dir, "imd.zip"), 0, true);
            // After the reopen, the field index read back from index.zip still finds c by Size 3.
            Assert.Equal(new[] { c }, db.Select("Tests.Item", "Size", 3).Select(o => o.ID));
            Assert.Equal("c", ((Item)db.Select(c).Data).Name);
        }

        [Fact]
        public void PageDeleteKeepsTheMeanProbOfTheRest()
        {
            InternalObject x = new InternalObject("x") { Prob = 1 }, y = new InternalObject("y") { Prob = 3 };
            Page page = new Page(Path.Combine(Folder.New(), "p.zip"), new List<InternalObject> { x, y });

            page.Delete(y);
            // The expected value is computed from y.Prob as read after Delete. With y's Prob still
            // 3 it is 4 - 3 = 1, which is x's own Prob and the mean of the one record left.
            Assert.Equal(4 - y.Prob, page.Prob);
        }
    }
}
