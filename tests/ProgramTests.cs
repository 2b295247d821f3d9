/*
 * Runs the two sample programs and drives a live node over WCF. BerserkDBTest.exe is run in a new
 * folder, and the test checks the lines it prints. NodeHost hosts one Node.DDMS at localhost:54321
 * as a collection fixture. Every test in the "node" collection, including the one that runs
 * MetaServerExample.exe, talks to that node through MetaServer. A separate test against port 54322
 * checks what MetaServer answers when no node listens there.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    public class BerserkDBTestProgramTests
    {
        [Fact]
        public void WritesReadsReopensAndRereadsBothRecords()
        {
            string output = Folder.RunMono("BerserkDBTest.exe", Folder.New());

            Assert.Contains("First selected object: Hello, World!", output);
            Assert.Contains("Second selected object: Hi, People!", output);
            // The "reread" lines come after the program reopens its store, so both records must
            // survive that reopen.
            Assert.Contains("First reread object: Hello, World!", output);
            Assert.Contains("Second reread object: Hi, People!", output);
        }
    }

    /// <summary>
    /// Hosts the node as NodeHostSample's Main does, for the tests of the "node" collection, which
    /// run one at a time. The node's store goes to the working folder, so that is a new one.
    /// </summary>
    public class NodeHost : IDisposable
    {
        /// <summary>
        /// This is the one service instance that ServiceHost(object) serves. It is kept in a field
        /// so Dispose can dispose it after the host closes.
        /// </summary>
        readonly Node.DDMS node = new Node.DDMS();
        readonly ServiceHost serviceHost;

        public NodeHost()
        {
            // This changes the working folder for the whole process, and the node's store goes
            // there.
            Directory.SetCurrentDirectory(Folder.New());
            serviceHost = new ServiceHost(node);
            // The address and port must match what MetaServer is given in NodeTests and in
            // MetaServerExample.
            serviceHost.AddServiceEndpoint(typeof(DDMS.IDDMS), new BasicHttpBinding(), "http://localhost:54321/DDMS");
            serviceHost.Open();
        }

        public void Dispose()
        {
            // Closing the host first stops calls from reaching the node before it is disposed.
            serviceHost.Close();
            node.Dispose();
        }
    }

    /// <summary>
    /// xUnit builds one NodeHost for every test in this collection and disposes it after the last
    /// one.
    /// </summary>
    [CollectionDefinition("node")]
    public class NodeCollection : ICollectionFixture<NodeHost>
    {
    }

    [Collection("node")]
    public class NodeTests
    {
        [Fact]
        public void MetaServerDrivesEveryOperationOnTheNode()
        {
            MetaServer.MetaServer server = new MetaServer.MetaServer("localhost", 54321);
            long a = server.AddObject("alpha").Value, b = server.AddObject("beta").Value;

            // Data comes back as JSON, so a string keeps its quotes.
            Assert.Equal("\"alpha\"", server.Select(a).Value.Data);
            Assert.Contains(server.SelectByType("System.String"), o => o.ID == b);
            // As in the example program, matching the static field Empty against "" finds every
            // string, a included.
            Assert.Contains(server.SelectByValue("System.String", "Empty", ""), o => o.ID == a);
            Assert.True(server.Set(b, "gamma"));
            Assert.Equal("\"gamma\"", server.Select(b).Value.Data);

            Assert.True(server.AddLink(a, b, 3));
            Assert.True(server.AddLink(b, a, 4));
            Assert.False(server.AddLink(a + b, a, 3));
            Assert.Equal(new[] { a }, server.SelectSourceObjectByLinkType(3).Select(o => o.ID));
            // The b-to-a link has type 4, so deleting b to a as type 3 answers false.
            Assert.False(server.DeleteLink(b, a, 3));
            Assert.True(server.DeleteLink(a, b, 3));
            Assert.Empty(server.SelectSourceObjectByLinkType(3));

            Assert.True(server.DeleteObject(b));
            Assert.False(server.DeleteObject(b));
            // Once b is deleted, Set and Select on it fail. The type-4 link whose source was b is
            // gone too, as the last assert checks.
            Assert.False(server.Set(b, "delta"));
            Assert.Null(server.Select(b));
            Assert.Empty(server.SelectSourceObjectByLinkType(4));
        }

        [Fact]
        public async Task MetaServerAnswersNothingWhenTheNodeIsDown()
        {
            // No host in these tests listens on 54322, so every call below meets a node that is
            // down.
            MetaServer.MetaServer server = new MetaServer.MetaServer("localhost", 54322);

            // The calls run on a pool thread, so the timeout below is still measured if one of
            // them blocks.
            Task run = Task.Run(() =>
            {
                Assert.Null(server.AddObject("x"));
                Assert.Null(server.Select(1));
                Assert.Empty(server.SelectByType("System.String"));
                Assert.False(server.DeleteObject(1));
                Assert.False(server.AddLink(1, 2, 3));
            });
            // A MetaServer that waits forever fails here instead of hanging the run.
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(60))));
            // Awaiting the task rethrows any assertion that failed inside it.
            await run;
        }

        [Fact]
        public void ExamplePrintsEachAnswerOfTheNode()
        {
            // The example connects to localhost:54321, so it relies on this collection's NodeHost.
            string output = Folder.RunMono("MetaServerExample.exe", Folder.New());

            // Takes the first id from the "AddObject: id, id2" line. The minus sign is optional
            // because the ids print as longs.
            string id = Regex.Match(output, @"AddObject: (-?\d+), -?\d+").Groups[1].Value;
            Assert.Contains("Select " + id + ": " + id + " \"Hello\"", output);
            // Only id is the source of a type-7 link at that point, so the printed list holds just
            // that record.
            Assert.Contains("SelectSourceObjectByLinkType 7: [" + id + " \"Hello\"]", output);
            Assert.Matches(@"Set -?\d+: True", output);
            Assert.Matches(@"AddLink .*: True", output);
            Assert.Matches(@"DeleteLink .*: True", output);
            Assert.Contains("DeleteObject " + id + ": True", output);
            Assert.Contains("DeleteObject " + id + " again: False", output);
        }
    }
}
