/*
 * Sends real HTTP requests to the shared WebHost to check URL rewriting and upload progress
 * tracking in the example site. The upload test writes a raw request over TCP so that the body
 * arrives in timed pieces, while separate WebClient requests poll the progress.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace JALMENIA.ApplicationStandard.Tests
{
    [Collection("WebHost")]
    public class WebModuleTests
    {
        private static string Get(string path)
        {
            using (WebClient client = new WebClient())
            {
                return client.DownloadString(WebHostFixture.Url + path);
            }
        }

        private static int CurrentSize(string progress)
        {
            // Reads the number after "CurrentSize: "; int.Parse throws when the field is absent or
            // empty.
            return int.Parse(Regex.Match(progress, @"CurrentSize: (\d+)").Groups[1].Value);
        }

        [Fact]
        public void GoUrl_RewritesMatchingRequestToTargetWithQuerystring()
        {
            // product/42 is expected to be served as /Default.aspx with id=42 in the query string.
            string page = Get("product/42");

            Assert.Contains("Path: /Default.aspx", page);
            Assert.Contains("Query: id=42", page);
            Assert.Contains("Query: id=7", Get("items/7"));
        }

        [Fact]
        public void Upload_TracksSizesWhileTheBodyArrivesThenClearsThem()
        {
            string guid = Guid.NewGuid().ToString("N");
            string first, second, response;
            using (TcpClient client = new TcpClient("127.0.0.1", new Uri(WebHostFixture.Url).Port))
            {
                NetworkStream stream = client.GetStream();
                byte[] head = Encoding.ASCII.GetBytes("POST /Default.aspx?guid=" + guid + " HTTP/1.1\r\nHost: 127.0.0.1\r\n" +
                    "Content-Type: application/octet-stream\r\nContent-Length: 100000\r\nConnection: close\r\n\r\n");
                stream.Write(head, 0, head.Length);
                // The 100000 declared bytes are sent as 10000, 40000 and 50000, with pauses so the
                // server can read each piece before progress is polled.
                stream.Write(new byte[10000], 0, 10000);
                Thread.Sleep(1500);
                first = Get("Default.aspx?progress=" + guid);
                stream.Write(new byte[40000], 0, 40000);
                Thread.Sleep(500);
                second = Get("Default.aspx?progress=" + guid);
                stream.Write(new byte[50000], 0, 50000);
                // Connection: close lets ReadToEnd return once the server has answered the
                // completed body.
                response = new StreamReader(stream).ReadToEnd();
            }

            Assert.Contains("TotalSize: 100000", first);
            Assert.InRange(CurrentSize(first), 1, 10000);
            Assert.InRange(CurrentSize(second), CurrentSize(first) + 1, 50000);
            Assert.StartsWith("HTTP/1.1 200", response);
            Assert.Contains("Body: 100000", response);
            // Once the upload has finished, the progress fields come back empty.
            Assert.Matches(@"TotalSize: *\r?\nCurrentSize: *\r?\n", Get("Default.aspx?progress=" + guid));
        }
    }
}
