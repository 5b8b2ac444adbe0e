/*
 * Talks to a SOAP update service over HTTP in two steps: asking which applications have updates,
 * then downloading an update's files. Request classes turn a credential and a list of part UUIDs
 * into a SOAP envelope string. UpdateServiceProxy posts that string to the endpoint taken from
 * application settings, with a soapAction header choosing the operation, and hands the reply to
 * the matching response class. The info reply is plain SOAP XML. A download reply may instead be a
 * DIME message whose first record holds the XML and whose later records hold file contents,
 * matched back to file entries by UUID. Download progress is reported through a callback while the
 * body is read.
 */
using System;
using System.Xml.Linq;
using System.IO;
using RecoverySD.Core;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.Text;


namespace RecoverySD.UpdateService
{
    /// <summary>
    /// Input for an update-info query; credential and updateinforequestparts must both be set
    /// before GetXml, since a null part list throws in its foreach.
    /// </summary>
    public class UpdateInfoRequest
    {
        public Credential credential;
        public List<UpdateInfoRequestPart> updateinforequestparts;

        /// <summary>
        /// Builds the envelope skeleton with an empty Credential element first, then looks up and
        /// fills Credential and the BODY element, and finally serializes without indentation.
        /// </summary>
        public string GetXml()
        {
            var request = new XDocument();

            XNamespace ns_soap = "http://schemas.xmlsoap.org/soap/envelope/";
            XNamespace ns_s = "http://xml.dravirix.example/schemas/soap/UpdateService";

            var root = new XElement(ns_soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soap", "http://schemas.xmlsoap.org/soap/envelope/"),
                new XAttribute(XNamespace.Xmlns + "xUpdateServiceNS1", "http://dravirix.example/services/UpdateService"),
                new XAttribute(XNamespace.Xmlns + "xUpdateServiceNS2", "http://xml.dravirix.example/schemas/soap/UpdateService"),
                new XElement(ns_soap + "Body",
                    new XElement(ns_s + "UpdateInfoRequest",
                        new XElement(ns_s + "UpdateInfoRequestBODY",
                            new XElement(ns_s + "Credential")))));
            request.Add(root);

            // добавляем конкретное содержание запроса
            var credential = root.Descendants(ns_s + "Credential").First();
            // machineid always precedes mode inside Credential; a mode value outside the four
            // cases below adds no mode element at all.
            credential.Add(
                new XElement(ns_s + "machineid", this.credential.mashineid));
            switch (this.credential.mode)
            {
                case Mode.Common:
                    credential.Add(
                        new XElement(ns_s + "mode", "common"));
                    break;
                case Mode.Prerelease:
                    credential.Add(
                        new XElement(ns_s + "mode", "prerelease"));
                    break;
                case Mode.Release:
                    credential.Add(
                        new XElement(ns_s + "mode", "release"));
                    break;
                case Mode.Testing:
                    credential.Add(
                        new XElement(ns_s + "mode", "testing"));
                    break;
            }

            var body = root.Descendants(ns_s + "UpdateInfoRequestBODY").First();
            // One UpdateInfoRequestPart element per entry, carrying only its UUID attribute; an
            // empty list yields a body that holds just Credential.
            foreach (var item in this.updateinforequestparts)
            {
                var updateinfoitem = new XElement(ns_s + "UpdateInfoRequestPart",
                        new XAttribute("UUID", item.uuid)
                    );
                body.Add(updateinfoitem);
            }

            // Serializes through a StreamWriter into memory, then rewinds to position 0 so the
            // reader returns the whole document, XML declaration included, as one string.
            var ms = new MemoryStream();
            var s = new StreamWriter(ms);
            request.Save(s, SaveOptions.DisableFormatting);
            ms.Seek(0, SeekOrigin.Begin);

            return new StreamReader(ms).ReadToEnd();
        }
    }

    /// <summary>
    /// Result of an update-info query, filled by parsing the reply text; the parameterless
    /// constructor leaves both fields unset.
    /// </summary>
    public class UpdateInfoResponse
    {
        public AuthStatus authstatus;
        public List<UpdateInfoResponsePart> updateinforesponseparts;

        public UpdateInfoResponse()
        {;}

        public UpdateInfoResponse(string response)
        {
            var root = XDocument.Parse(response);
            XNamespace ns_soap = "http://schemas.xmlsoap.org/soap/envelope/";
            XNamespace ns_s = "http://xml.dravirix.example/schemas/soap/UpdateService";
            // Single throws unless exactly one UpdateInfoResponseBODY exists anywhere in the
            // document, so a reply without it ends in an exception here.
            var body = root.Root.Descendants(ns_s + "UpdateInfoResponseBODY").Single();
            var elem = body.Element(ns_s + "AuthStatus");
            // Status words are matched case-insensitively; any other text leaves authstatus at its
            // enum default.
            switch (elem.Value.ToLower())
            {
                case "successful":
                    this.authstatus = AuthStatus.Success;
                    break;
                case "invalid_machine_id":
                    this.authstatus = AuthStatus.InvalidMashineId;
                    break;
                case "access_is_denied":
                    this.authstatus = AuthStatus.AccessDenied;
                    break;
            }
            this.updateinforesponseparts = new List<UpdateInfoResponsePart>();
            foreach (var part in body.Elements(ns_s + "UpdateInfoResponsePart"))
            {
                UpdateInfoResponsePart response_part = new UpdateInfoResponsePart();

                elem = part.Element(ns_s + "ApplicationStatus");
                // Unlike the auth status, any unrecognised application status falls back to
                // UnknownApplication.
                switch (elem.Value.ToLower())
                {
                    case "noupdate":
                        response_part.applicationstatus = ApplicationStatus.NoUpdate;
                        break;
                    case "newversion":
                        response_part.applicationstatus = ApplicationStatus.NewVersion;
                        break;
                    default:
                        response_part.applicationstatus = ApplicationStatus.UnknownApplication;
                        break;
                }

                // Guid.Parse throws on a malformed UUID, and a missing attribute throws on .Value,
                // so a bad part aborts the whole parse rather than being skipped.
                response_part.uuid = Guid.Parse(part.Attribute("UUID").Value);

                elem = part.Element(ns_s + "Application");
                // The application name is read from the Name attribute of ApplicationName, not
                // from its text, while the application UUID is an attribute on Application itself.
                response_part.appliation.applicationname = elem.Element(ns_s + "ApplicationName").Attribute("Name").Value;
                response_part.appliation.uuid = Guid.Parse(elem.Attribute("UUID").Value);

                // ApplicationPart is optional: when it is absent, sizes, version, installer type,
                // active flag and comment all keep their defaults.
                elem = elem.Element(ns_s + "ApplicationPart");
                if (elem != null)
                {
                    // Sizes and version numbers parse as uint, so negative text throws
                    // OverflowException and non-numeric text throws FormatException.
                    response_part.appliation.applicationpart.size = uint.Parse(elem.Attribute("Size").Value);
                    response_part.appliation.applicationpart.unpackedsize = uint.Parse(elem.Attribute("UnpackedSize").Value);
                    var app_elem = elem.Element(ns_s + "Version");
                    response_part.appliation.applicationpart.version.major = uint.Parse(app_elem.Element(ns_s + "Major").Value);
                    response_part.appliation.applicationpart.version.minor = uint.Parse(app_elem.Element(ns_s + "Minor").Value);
                    response_part.appliation.applicationpart.version.maintanence = uint.Parse(app_elem.Element(ns_s + "Maintanence").Value);
                    response_part.appliation.applicationpart.version.build = uint.Parse(app_elem.Element(ns_s + "Build").Value);
                    // An installer type other than full or patch leaves installertype at its
                    // default.
                    switch (elem.Element(ns_s + "InstallerType").Value.ToLower())
                    {
                        case "full":
                            response_part.appliation.applicationpart.installertype = InstallerType.Full;
                            break;
                        case "patch":
                            response_part.appliation.applicationpart.installertype = InstallerType.Patch;
                            break;
                    }
                    // Only the text yes, in any letter case, marks the part active; every other
                    // value gives false.
                    if (elem.Element(ns_s + "IsActive").Value.ToLower() == "yes")
                        response_part.appliation.applicationpart.isactive = true;
                    else
                        response_part.appliation.applicationpart.isactive = false;
                    response_part.appliation.applicationpart.shortcomment = elem.Element(ns_s + "ShortComment").Value;
                }
                this.updateinforesponseparts.Add(response_part);
            }
        }
    }

    /// <summary>
    /// Input for a download query, serialized in the same layout as UpdateInfoRequest.
    /// </summary>
    public class DownloadUpdateRequest
    {
        public Credential credential;
        public List<DownloadUpdateRequestPart> downloadrequestparts;

        public string GetXml()
        {
            var request = new XDocument();

            XNamespace ns_soap = "http://schemas.xmlsoap.org/soap/envelope/";
            XNamespace ns_s = "http://xml.dravirix.example/schemas/soap/UpdateService";

            var root = new XElement(ns_soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soap", "http://schemas.xmlsoap.org/soap/envelope/"),
                new XAttribute(XNamespace.Xmlns + "xUpdateServiceNS1", "http://dravirix.example/services/UpdateService"),
                new XAttribute(XNamespace.Xmlns + "xUpdateServiceNS2", "http://xml.dravirix.example/schemas/soap/UpdateService"),
                new XElement(ns_soap + "Body",
                    new XElement(ns_s + "DownloadUpdateRequest",
                        new XElement(ns_s + "DownloadUpdateRequestBODY",
                            new XElement(ns_s + "Credential")))));
            request.Add(root);

            // добавляем конкретное содержание запроса
            var credential = root.Descendants(ns_s + "Credential").First();
            credential.Add(
                new XElement(ns_s + "machineid", this.credential.mashineid));
            switch (this.credential.mode)
            {
                case Mode.Common:
                    credential.Add(
                        new XElement(ns_s + "mode", "common"));
                    break;
                case Mode.Prerelease:
                    credential.Add(
                        new XElement(ns_s + "mode", "prerelease"));
                    break;
                case Mode.Release:
                    credential.Add(
                        new XElement(ns_s + "mode", "release"));
                    break;
                case Mode.Testing:
                    credential.Add(
                        new XElement(ns_s + "mode", "testing"));
                    break;
            }

            // Each requested part becomes a DownloadUpdateRequestPart element carrying only its
            // UUID.
            var body = root.Descendants(ns_s + "DownloadUpdateRequestBODY").First();
            foreach (var item in this.downloadrequestparts)
            {
                var updateinfoitem = new XElement(ns_s + "DownloadUpdateRequestPart",
                        new XAttribute("UUID", item.uuid)
                    );
                body.Add(updateinfoitem);
            }

            var ms = new MemoryStream();
            var s = new StreamWriter(ms);
            request.Save(s, SaveOptions.DisableFormatting);
            ms.Seek(0, SeekOrigin.Begin);

            return new StreamReader(ms).ReadToEnd();
        }
    }

    /// <summary>
    /// Result of a download query: auth and application status, plus the version and file list,
    /// which are set only when the reply is DIME.
    /// </summary>
    public class DownloadUpdateResponse
    {
        public AuthStatus authstatus;
        public ApplicationStatus appstatus;
        public Version version;
        public List<DownloadUpdateResponseFile> files;

        public DownloadUpdateResponse()
        { ;}

        /// <summary>
        /// The content type chooses the parser: any type containing dime is read as a DIME message,
        /// anything else as plain XML; the match is case-sensitive, and DownloadUpdate passes the
        /// type lowercased.
        /// </summary>
        public DownloadUpdateResponse(byte[] response, string type)
        {
            var stream = new MemoryStream(response, false);
            if (type.Contains("dime"))
            {
                // DimeHeader and this reader read the same MemoryStream and share its position, so
                // each header must be followed by reading exactly its data and padding before the
                // next header is parsed.
                var reader = new BinaryReader(stream);

                var filedata = new Dictionary<Guid, byte[]>();

                var dime = new DimeHeader(stream);
                var body = reader.ReadBytes(dime.data_length);
                // DIME pads each data field to a multiple of 4 bytes: data_length 10 gives 10 % 4
                // = 2, padding 2, so 2 bytes are skipped; a length already a multiple of 4
                // computes padding 4, and nothing is skipped.
                int padding = 4 - (dime.data_length % 4);
                if (padding < 4)
                    reader.ReadBytes(padding);
                // The first record's data is the SOAP XML that describes status, version and
                // files.
                var ms = new MemoryStream(body);
                var doc = XDocument.Load(ms);
                ms.Close();

                XNamespace ns_s = "http://xml.dravirix.example/schemas/soap/UpdateService";

                // Elements over all descendants finds each name wherever it sits below the root's
                // children; every Single below throws if its name occurs zero or several times.
                var elements = doc.Root.Descendants();

                switch (elements.Elements(ns_s + "AuthStatus").Single().Value.ToLower())
                {
                    case "successful":
                        this.authstatus = AuthStatus.Success;
                        break;
                    case "invalid_machine_id":
                        this.authstatus = AuthStatus.InvalidMashineId;
                        break;
                    case "access_is_denied":
                        this.authstatus = AuthStatus.AccessDenied;
                        break;
                }

                // Unrecognised application status text leaves appstatus at its default here,
                // unlike UpdateInfoResponse, which maps it to UnknownApplication.
                switch (elements.Elements(ns_s + "ApplicationStatus").Single().Value.ToLower())
                {
                    case "newversion":
                        this.appstatus = ApplicationStatus.NewVersion;
                        break;
                    case "noupdate":
                        this.appstatus = ApplicationStatus.NoUpdate;
                        break;
                    case "unknownapplication":
                        this.appstatus = ApplicationStatus.UnknownApplication;
                        break;
                }


                // Version numbers parse as uint and throw on negative or non-numeric text.
                var versionelement = elements.Elements(ns_s + "Version").Single();
                this.version = new Version();
                this.version.major = uint.Parse(versionelement.Element(ns_s + "Major").Value);
                this.version.minor = uint.Parse(versionelement.Element(ns_s + "Minor").Value);
                this.version.maintanence = uint.Parse(versionelement.Element(ns_s + "Maintanence").Value);
                this.version.build = uint.Parse(versionelement.Element(ns_s + "Build").Value);

                var filesinfo = elements.Elements(ns_s + "ApplicationPartFile");
                this.files = new List<DownloadUpdateResponseFile>();
                // Reads one further DIME record per ApplicationPartFile entry, in stream order,
                // keyed by the GUID in the record's id, so two file entries read records two and
                // three; a duplicate id keeps the later record's data.
                for (var i = 0; i < filesinfo.Count(); i++)
                {
                    var dime2 = new DimeHeader(stream);
                    var contentid = Guid.Parse(dime2.id);
                    body = reader.ReadBytes(dime2.data_length);
                    padding = 4 - (dime2.data_length % 4);
                    if (padding < 4)
                        reader.ReadBytes(padding);
                    filedata[contentid] = body;
                }
                // Each file entry is joined to its record through AttachmentUUID; an entry whose
                // UUID matches no record id throws KeyNotFoundException, and the MD5 text is
                // stored lowercased.
                foreach (var file in filesinfo)
                {
                    var f = new DownloadUpdateResponseFile();
                    f.uuid = Guid.Parse(file.Attribute("AttachmentUUID").Value);
                    f.name = file.Attribute("PublicFilePath").Value;
                    f.size = Int32.Parse(file.Attribute("Size").Value);
                    f.md5 = file.Attribute("MD5").Value.ToLower();
                    f.file = filedata[f.uuid];
                    this.files.Add(f);
                }
            }
            else
            {
                // A plain XML reply yields only the auth and application status; version and files
                // are not set.
                XDocument doc = XDocument.Load(stream);
                XNamespace ns_s = "http://xml.dravirix.example/schemas/soap/UpdateService";

                var elements = doc.Root.Descendants();

                switch (elements.Elements(ns_s + "AuthStatus").Single().Value.ToLower())
                {
                    case "successful":
                        this.authstatus = AuthStatus.Success;
                        break;
                    case "invalid_machine_id":
                        this.authstatus = AuthStatus.InvalidMashineId;
                        break;
                    case "access_is_denied":
                        this.authstatus = AuthStatus.AccessDenied;
                        break;
                }

                // An unrecognised application status leaves appstatus at its default.
                switch (elements.Elements(ns_s + "ApplicationStatus").Single().Value.ToLower())
                {
                    case "newversion":
                        this.appstatus = ApplicationStatus.NewVersion;
                        return;
                    case "noupdate":
                        this.appstatus = ApplicationStatus.NoUpdate;
                        return;
                    case "unknownapplication":
                        this.appstatus = ApplicationStatus.UnknownApplication;
                        return;
                }
            }
        }

        /// <summary>
        /// Parses one DIME record header from the stream's current position, leaving the position
        /// at the start of that record's data field.
        /// </summary>
        private struct DimeHeader
        {
            public byte version;
            public bool mb, me, cf;
            public byte type_t;
            public int options_length;
            public int id_length;
            public int type_length;
            public int data_length;
            public byte[] options;
            public string id;
            public string type;

            /// <summary>
            /// Byte 0 holds a 5-bit version above the MB, ME and CF flag bits, and the high 4 bits
            /// of byte 1 hold TYPE_T; big-endian 16-bit options, id and type lengths and a 32-bit
            /// data length follow, then the padded options, id and type fields.
            /// </summary>
            public DimeHeader(Stream stream)
            {
                var reader = new BinaryReader(stream);

                // первый байт
                byte b;
                int padding;
                byte[] buffer;
                b = reader.ReadByte();
                this.version = (byte)(b >> 3);
                this.mb = (b & 0x4) > 0;
                this.me = (b & 0x2) > 0;
                this.cf = (b & 0x1) > 0;

                b = reader.ReadByte();
                this.type_t = (byte)(b >> 4);

                // Multi-byte lengths are assembled most significant byte first and rely on C#
                // evaluating the ReadByte calls left to right; bytes 0x00 0x24 give a length of
                // 36.
                this.options_length = reader.ReadByte() << 8 | reader.ReadByte();
                this.id_length = reader.ReadByte() << 8 | reader.ReadByte();
                this.type_length = reader.ReadByte() << 8 | reader.ReadByte();
                this.data_length = reader.ReadByte() << 24 | reader.ReadByte() << 16 | reader.ReadByte() << 8 | reader.ReadByte();

                // With a zero options length the field is null and no bytes, padding included, are
                // consumed.
                if (this.options_length > 0)
                {
                    this.options = reader.ReadBytes(this.options_length);
                    padding = 4 - (this.options_length % 4);
                    if (padding < 4)
                        buffer = reader.ReadBytes(padding);

                }
                else
                    this.options = null;

                // The id is decoded as UTF-8, and for file records the caller parses it as a GUID;
                // an id_length of 0 gives an empty string, and padding 4 means nothing is skipped.
                buffer = reader.ReadBytes(this.id_length);
                this.id = System.Text.Encoding.UTF8.GetString(buffer);
                padding = 4 - (this.id_length % 4);
                if (padding < 4)
                    buffer = reader.ReadBytes(padding);

                // The type field is read, decoded and padded the same way as the id.
                buffer = reader.ReadBytes(this.type_length);
                this.type = System.Text.Encoding.UTF8.GetString(buffer);
                padding = 4 - (this.type_length % 4);
                if (padding < 4)
                    buffer = reader.ReadBytes(padding);


            }
        }
    }

    /// <summary>
    /// Static entry points that post a request envelope and parse the reply; both operations use
    /// the same configured URL and differ only in the soapAction header.
    /// </summary>
    public class UpdateServiceProxy
    {
        private const string GetUpdateInfoUrl = "http://wsdl.dravirix.example/UpdateService?action=GetUpdateInfo";
        private const string DownloadUpdateUrl = "http://wsdl.dravirix.example/UpdateService?action=DownloadUpdate";
        /// <summary>
        /// Largest byte count requested per Read in DownloadUpdate, which also sets how often
        /// progress is reported.
        /// </summary>
        private const int BUFFER_SIZE = 1024;

        public static UpdateInfoResponse GetUpdateInfo(UpdateInfoRequest request)
        {
            var envelope = request.GetXml();

            // ContentLength is the UTF-8 byte count, not the string length, and is set before
            // GetRequestStream; the body is written and its stream closed before GetResponse.
            var webrequest = WebRequest.Create(Properties.Settings.Default.ServiceUrl);
            webrequest.ContentType = "application/soap+xml";
            webrequest.Method = "POST";
            byte[] reqdata = Encoding.UTF8.GetBytes(envelope);
            webrequest.ContentLength = reqdata.Length;
            webrequest.Headers["soapAction"] = GetUpdateInfoUrl;
            using (var reqstream = webrequest.GetRequestStream())
                reqstream.Write(reqdata, 0, reqdata.Length);

            // The whole reply is read as text and parsed; an HTTP error status throws from
            // GetResponse before any parsing.
            using var response = webrequest.GetResponse();
            using var resp = response.GetResponseStream();
            var xml = new StreamReader(resp).ReadToEnd();

            return new UpdateInfoResponse(xml);
        }

        /// <summary>
        /// Name serves only as the label in progress reports; callback gets one report per
        /// successful read when the length is known.
        /// </summary>
        public static DownloadUpdateResponse DownloadUpdate(DownloadUpdateRequest request, string Name, CallBackProgressBar callback)
        {
            var envelope = request.GetXml();

            var webrequest = WebRequest.Create(Properties.Settings.Default.ServiceUrl);
            webrequest.ContentType = "application/soap+xml";
            webrequest.Method = "POST";
            byte[] reqdata = Encoding.UTF8.GetBytes(envelope);
            webrequest.ContentLength = reqdata.Length;
            webrequest.Headers["soapAction"] = DownloadUpdateUrl;
            using (var reqstream = webrequest.GetRequestStream())
                reqstream.Write(reqdata, 0, reqdata.Length);

            // handling response
            /// <URL:http://support.microsoft.com/default.aspx?scid=kb;en-us;Q321686>

            /// Create response stream
            using var resp = webrequest.GetResponse();
            using var resps = resp.GetResponseStream();

            /// progress report

            // download buffer; an answer without a content length (chunked) is read whole here
            var bfr = new byte[Math.Max(resp.ContentLength, 0)];
            // With no Content-Length the body is copied whole here, so the stream is already at
            // its end, and the loop below stops on its first Read returning 0 without any progress
            // report.
            if (resp.ContentLength < 0)
            {
                var whole = new MemoryStream();
                resps.CopyTo(whole);
                bfr = whole.ToArray();
            }

            // read sustainer
            var read_sum = 0;
            // new iteration size
            int read_size;
            // content length
            var content_length = bfr.Length;

            // Reads at most BUFFER_SIZE bytes at a time into the buffer at offset read_sum; Read
            // may return fewer, so read_sum advances by the actual count.
            while (read_sum < content_length)
            {
                read_size = content_length - read_sum;

                // if more than the buffer size
                if (read_size > BUFFER_SIZE) read_size = BUFFER_SIZE;

                // read iteration
                var read = resps.Read(bfr, read_sum, read_size);
                // A stream that ends early stops the loop, and the unread tail of the buffer stays
                // zero-filled.
                if (read <= 0)
                    break;
                read_sum += read;

                // progress counter  
                if (content_length > 0)
                {
                    // Percent of bytes received: with content_length 2500 and reads of 1024, 1024
                    // and 452 this reports 40.96, 81.92 and 100; ProgressText divides by 100 again
                    // because the P format multiplies by 100.
                    double prog = (float)read_sum * 100 / content_length;

                    callback.Invoke(new ProgressInfo
                    {
                        Progress = prog,
                        ProgressText = (prog / 100).ToString("P"),
                        Text = Name
                    });
                }
            }
            /// progress report end

            return new DownloadUpdateResponse(bfr, resp.ContentType.ToLower());
        }
    }
}
