/*
 * Covers how the common service finds the viewer's client id and last region from files under
 * profile folders, and how AppStreamMetricHandler logs metric data. A temporary tree holds the
 * files. The discovery classes get an own folder and a profiles root, and the metric handler takes
 * its Region and CID dimensions from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Amazon.CloudWatch;
using Amazon.CloudWatch.Model;
using WorkSpacesApps.Windows.Common.Metric;
using WorkSpacesApps.Windows.Common.Store;
using Xunit;

namespace Program.Tests.Common
{
    /// <summary>
    /// Shares the LogCollection xUnit collection, so these tests don't run in parallel with others
    /// in it; this matters because LogCapture is started here.
    /// </summary>
    [Collection(LogCollection.Name)]
    public class DiscoveryAndMetricTests
    {
        /// <summary>
        /// Fixed client ids, so each row can name the one it expects.
        /// </summary>
        private const string AliceId = "11111111-2222-3333-4444-555555555555";
        private const string BobId = "66666666-7777-8888-9999-000000000000";
        private const string OwnId = "aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeeeee";

        // The service runs as another account: it takes the current user's viewer files when there are any,
        // else the newest across the profiles; a malformed client id counts as none.
        [Theory]
        [InlineData(null, BobId, "eu-west-1")]
        [InlineData(OwnId, OwnId, "ap-south-1")]
        [InlineData("not-a-guid", "", "ap-south-1")]
        public void Discovery_FindsTheViewersClientIdAndRegion(string ownClientId, string expectedClientId, string expectedRegion)
        {
            // Alice's files are two days old and Bob's one day; own files, when written, are the
            // oldest at three days. So with no own files Bob's win, and own files win despite
            // their age. An own id that is not a GUID gives an empty id, while the region still
            // comes from the own files.
            using var tree = new TempTree();
            tree.WriteViewerFiles(tree.Path("Users", "alice", "AppData", "Local"), AliceId, "us-east-1", DateTime.UtcNow.AddDays(-2));
            tree.WriteViewerFiles(tree.Path("Users", "bob", "AppData", "Local"), BobId, "eu-west-1", DateTime.UtcNow.AddDays(-1));
            if (ownClientId != null)
            {
                tree.WriteViewerFiles(tree.Path("own"), ownClientId, "ap-south-1", DateTime.UtcNow.AddDays(-3));
            }

            Assert.Equal(expectedClientId, new UserProfileClientIdDiscovery(tree.Path("own"), tree.Path("Users")).GetClientId());
            Assert.Equal(expectedRegion, new UserProfileRegionDiscovery(tree.Path("own"), tree.Path("Users")).GetLastAccessedRegion());
        }

        [Fact]
        public void Discovery_WithoutViewerFiles_FindsNothing()
        {
            using var tree = new TempTree();

            // With no files at all, the client id is an empty string and the region is null.
            Assert.Equal(string.Empty, new UserProfileClientIdDiscovery(tree.Path("own"), tree.Path("Users")).GetClientId());
            Assert.Null(new UserProfileRegionDiscovery(tree.Path("own"), tree.Path("Users")).GetLastAccessedRegion());
        }

        [Fact]
        public void EmitCountAndTime_WriteMetricDatumJsonWithDimensionsToMetricsLogger()
        {
            using var tree = new TempTree();
            tree.WriteViewerFiles(tree.Path("local"), OwnId, "eu-central-1", DateTime.UtcNow);
            var settings = new TestSettingsProvider(tree.Path("Data"));
            // Both discoveries get a null profiles root, so only the local folder is read.
            var handler = new AppStreamMetricHandler(settings, new UserProfileRegionDiscovery(tree.Path("local"), null), new UserProfileClientIdDiscovery(tree.Path("local"), null));
            LogCapture.Start();

            handler.EmitCount("TestCount", 2, new List<Dimension> { new Dimension { Name = "FailureCategory", Value = "Other" } });
            handler.EmitTime("TestTime", 15, StandardUnit.Milliseconds);

            // Only names starting with Test are kept, in the order emitted, leaving aside any
            // other metrics captured.
            var metrics = LogCapture.Metrics.Where(m => ((string)m["MetricName"]).StartsWith("Test")).ToList();
            Assert.Equal(new[] { "TestCount", "TestTime" }, metrics.Select(m => (string)m["MetricName"]));
            Assert.Equal(new[] { "Count", "Milliseconds" }, metrics.Select(m => (string)m["Unit"]["Value"]));
            Assert.Equal(new[] { 2.0, 15.0 }, metrics.Select(m => (double)m["Value"]));
            // The first metric keeps its passed FailureCategory and gains Region and CID from the
            // discovered files, plus the client, OS and install dimensions. TransportType is not
            // added.
            var dimensions = metrics[0]["Dimensions"].ToDictionary(d => (string)d["Name"], d => (string)d["Value"]);
            Assert.Equal("Other", dimensions["FailureCategory"]);
            Assert.Equal("eu-central-1", dimensions["Region"]);
            Assert.Equal(OwnId, dimensions["CID"]);
            Assert.Equal("None", dimensions["ClientMode"]);
            Assert.Equal("Windows", dimensions["ClientType"]);
            Assert.Equal("TestOs", dimensions["OsVersion"]);
            Assert.Equal("PerMachine", dimensions["InstallMode"]);
            Assert.False(dimensions.ContainsKey("TransportType"));
            // The time metric is logged with a storage resolution of 60.
            Assert.Equal(60, (int)metrics[1]["StorageResolution"]);
        }
    }
}
