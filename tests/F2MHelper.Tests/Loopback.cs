/*
 * Helpers shared by the F2MHelper tests. The assembly attribute runs the tests one after another;
 * several of them set static globals such as FoldersBase.Global.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace F2MHelper.Tests
{
    /// <summary>Temp folders and HTTP reads for the tests.</summary>
    static class Loopback
    {
        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "f2mtest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// WebClient throws WebException on an error status, so callers only get the body of
        /// successful answers.
        /// </summary>
        public static string Get(string url)
        {
            using (var client = new WebClient()) return client.DownloadString(url);
        }
    }
}
