using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using RecoverySD.Core;
using RecoverySD.UpdateService;
using Xunit;

namespace RecoverySD.Tests
{
    /// <summary>
    /// The update service client against the stand-in in stubs/UpdateServer, started in this
    /// process on a free loopback port, with the ServiceUrl setting pointed at it.
    /// </summary>
    public class UpdateServiceTests : IDisposable
    {
        static readonly Guid Known = Guid.Parse("36af19b6-2e1b-4297-a4e4-5dc26865e254");
        static readonly Guid Unknown = Guid.NewGuid();

        readonly string data = Directory.CreateTempSubdirectory("updateserver").FullName;
        readonly UpdateServer.Server server;

        readonly string url;

        public UpdateServiceTests()
        {
            var port = FreePort();
            server = new UpdateServer.Server("http://127.0.0.1:" + port + "/", data);
            url = "http://127.0.0.1:" + port + "/cgi-bin/syderex/cgi";
            Properties.Settings.Default["ServiceUrl"] = url;
        }

        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            server.Dispose();
            Directory.Delete(data, true);
        }

        void Put(string version, string name, byte[] bytes)
        {
            var dir = Path.Combine(data, "release", Known.ToString(), version);
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, name), bytes);
        }

        static DownloadUpdateResponse Download(Guid uuid, CallBackProgressBar callback)
        {
            var request = new DownloadUpdateRequest();
            request.credential.mode = Mode.Release;
            request.credential.mashineid = "";
            request.downloadrequestparts = new List<DownloadUpdateRequestPart> { new DownloadUpdateRequestPart { uuid = uuid } };
            return UpdateServiceProxy.DownloadUpdate(request, "Firmware", callback);
        }

        [Fact]
        public void DownloadUpdateDeliversTheNewestVersionsFilesWithTheirMd5()
        {
            var ldp = Enumerable.Range(0, 4099).Select(i => (byte)i).ToArray();
            var notes = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
            Put("1.9.0.0", "old.bin", new byte[] { 9 });
            Put("1.10.0.2", "01f_main_1.10.ldp", ldp);
            Put("1.10.0.2", "notes.txt", notes);
            var progress = new List<double?>();

            var res = Download(Known, pi => progress.Add(pi.Progress));

            Assert.Equal(ApplicationStatus.NewVersion, res.appstatus);
            Assert.Equal((1u, 10u, 0u, 2u), (res.version.major, res.version.minor, res.version.maintanence, res.version.build));
            Assert.Equal(new[] { "01f_main_1.10.ldp", "notes.txt" }, res.files.Select(f => f.name).OrderBy(n => n));
            Assert.Equal(ldp, res.files.Single(f => f.name.EndsWith(".ldp")).file);
            Assert.Equal(notes, res.files.Single(f => f.name == "notes.txt").file);
            // As MediaCreater.DownloadPart checks each file.
            Assert.All(res.files, f => Assert.Equal(Convert.ToHexStringLower(MD5.HashData(f.file)), f.md5));
            Assert.Equal(100, progress.Last());
        }

        [Fact]
        public void DownloadUpdateReadsAnAnswerSentInChunksWithoutContentLength()
        {
            var notes = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
            Put("1.10.0.2", "notes.txt", notes);
            // A relay that passes the stand-in's answer on chunked, as a server may send it.
            var prefix = "http://127.0.0.1:" + FreePort() + "/";
            using var relay = new HttpListener();
            relay.Prefixes.Add(prefix);
            relay.Start();
            var relayed = System.Threading.Tasks.Task.Run(() =>
            {
                var context = relay.GetContext();
                var forward = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StreamContent(context.Request.InputStream) };
                forward.Headers.Add("soapAction", context.Request.Headers["soapAction"]);
                using var answer = new HttpClient().Send(forward);
                context.Response.SendChunked = true;
                context.Response.ContentType = answer.Content.Headers.ContentType.ToString();
                answer.Content.ReadAsStream().CopyTo(context.Response.OutputStream);
                context.Response.Close();
            });
            Properties.Settings.Default["ServiceUrl"] = prefix;

            var res = Download(Known, pi => { });

            relayed.Wait();
            Assert.Equal(ApplicationStatus.NewVersion, res.appstatus);
            Assert.Equal(notes, res.files.Single().file);
        }

        [Fact]
        public void DownloadUpdateOfAnUnknownPartAnswersUnknownApplication()
        {
            var res = Download(Unknown, pi => { });

            Assert.Equal(ApplicationStatus.UnknownApplication, res.appstatus);
        }

        [Fact]
        public void GetUpdateInfoAnswersEachPart()
        {
            Put("2.0.1.7", "system.zip", new byte[] { 1, 2, 3 });
            var request = new UpdateInfoRequest();
            request.credential.mode = Mode.Release;
            request.credential.mashineid = "";
            request.updateinforequestparts = new List<UpdateInfoRequestPart>
            {
                new UpdateInfoRequestPart { uuid = Known },
                new UpdateInfoRequestPart { uuid = Unknown }
            };

            var res = UpdateServiceProxy.GetUpdateInfo(request);

            Assert.Equal(AuthStatus.Success, res.authstatus);
            Assert.Collection(res.updateinforesponseparts,
                known =>
                {
                    Assert.Equal((Known, Known, ApplicationStatus.NewVersion), (known.uuid, known.appliation.uuid, known.applicationstatus));
                    var version = known.appliation.applicationpart.version;
                    Assert.Equal((2u, 0u, 1u, 7u), (version.major, version.minor, version.maintanence, version.build));
                    Assert.Equal(3u, known.appliation.applicationpart.size);
                },
                unknown => Assert.Equal((Unknown, ApplicationStatus.UnknownApplication), (unknown.uuid, unknown.applicationstatus)));
        }
    }
}
