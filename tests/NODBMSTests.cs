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
            QueryManager db = new QueryManager(1, Path.Combine(dir, "md.zip"), true, 0.4, Path.Combine(dir, "index.zip"), 50, Path.Combine(dir, "imd.zip"), 0, true);
            // A ValueTuple has public fields and is found by Type.GetType, as the reload needs.
            long id = db.AddObject(("a", 1));

            Assert.Equal(("a", 1), db.Select(id).Data);
            Assert.Equal(new[] { id }, db.Select(typeof((string, int)).FullName).Select(o => o.ID));
            Assert.Equal(new[] { id }, db.Select(typeof((string, int)).FullName, "Item1", "a").Select(o => o.ID));
            db.Dispose();

            db = new QueryManager(1, Path.Combine(dir, "md.zip"), false, 0.4, Path.Combine(dir, "index.zip"), 50, Path.Combine(dir, "imd.zip"), 0, true);
            Assert.Equal(("a", 1), db.Select(id).Data);
        }
    }
}
