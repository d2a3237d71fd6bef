// Stand-in for the ElnoZa file-share service at http://localhost:3152/ElnoZa/ElnoZa.ashx, which this
// project can't reach. It answers only the requests that ElnoZa.WelderixClient sends, works on what it
// is sent, and keeps all its state in memory. It sends no mail and serves no downloads.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

var accounts = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "accounts.txt"))
    .Select(line => line.Split(' ', 2, StringSplitOptions.TrimEntries))
    .Where(parts => parts.Length == 2)
    .ToDictionary(parts => parts[0].ToLower(), parts => parts[1]);
var sessions = new ConcurrentDictionary<string, string>();
var documents = new ConcurrentDictionary<string, Document>();
var shares = new ConcurrentDictionary<string, Share>();

var app = WebApplication.Create(args);
app.Map("/ElnoZa/ElnoZa.ashx", async (HttpRequest request) =>
    Results.Content(new XElement("welderix", await Handle(request)).ToString(), "text/xml"));
app.Run("http://localhost:3152");

async Task<object[]> Handle(HttpRequest request)
{
    string Header(string name) => request.Headers[name].ToString();

    string kind = Header("x-welderix-request");
    if (kind == "AUTH")
    {
        string[] auth = Header("x-welderix-auth").Split(',', 2);
        if (auth.Length == 2 && accounts.TryGetValue(auth[0], out string password)
            && Md5(auth[0] + "++" + Md5(password) + "++" + Header("x-welderix-date")) == auth[1])
        {
            string corr = Guid.NewGuid().ToString("N");
            sessions[corr] = auth[0];
            return Ok(new XElement("corr", corr));
        }
        return Error("401", "Authentication failed");
    }

    string session = Header("x-welderix-corr");
    if (!sessions.ContainsKey(session))
    {
        return Error("403", "Unknown session");
    }

    switch (kind)
    {
        case "SHAREPUT":
            IFormFile file = (await request.ReadFormAsync()).Files.FirstOrDefault();
            if (file == null)
            {
                return Error("400", "No file sent");
            }
            using (MemoryStream bytes = new MemoryStream())
            {
                await file.CopyToAsync(bytes);
                string docId = Guid.NewGuid().ToString("N");
                documents[docId] = new Document(session, Header("x-welderix-folder"), Header("x-welderix-filename"), bytes.ToArray());
                return Ok(new XElement("docinfo", docId));
            }

        case "SHARECOMPLETE":
            XElement complete = XElement.Parse(await new StreamReader(request.Body).ReadToEndAsync());
            List<Document> docs = new List<Document>();
            foreach (XElement doccorr in complete.Elements("doclist").Elements("doccorr"))
            {
                if (!documents.TryGetValue(doccorr.Value, out Document doc) || doc.Session != session)
                {
                    return Error("404", "Unknown document " + doccorr.Value);
                }
                docs.Add(doc);
            }
            if (docs.Count == 0)
            {
                return Error("400", "No documents to share");
            }
            int? days = (int?)complete.Element("expiredays");
            DateTime now = DateTime.UtcNow;
            Share share = new Share
            {
                Documents = docs,
                Comment = (string)complete.Element("comment") ?? "",
                Password = (string)complete.Element("pw"),
                DownloadLimit = (int?)complete.Element("downloadlimit"),
                ShareTime = now,
                ExpireTime = days == null ? null : now.AddDays(days.Value)
            };
            string shareId = Guid.NewGuid().ToString("N");
            shares[shareId] = share;
            string url = $"{request.Scheme}://{request.Host}/ElnoZa/ElnoZa.ashx?share={shareId}";
            foreach (XElement email in complete.Elements("emaillist").Elements("email"))
            {
                Console.WriteLine($"No mail server here: the share {url} would be sent to {email.Value}");
            }
            return Ok(new XElement("url", url), new XElement("shareid", shareId));

        case "SHAREDETAILS":
        case "SHARECANCEL":
            if (!shares.TryGetValue(Header("x-welderix-shareid"), out Share found))
            {
                return Error("404", "Unknown share");
            }
            if (kind == "SHARECANCEL")
            {
                found.Canceled = true;
                return Ok();
            }
            bool expired = found.ExpireTime <= DateTime.UtcNow;
            bool maxDownload = found.DownloadCount >= found.DownloadLimit;
            return Ok(new XElement("sharedetails", found.Documents.Select(doc => new XElement("shareentry",
                new XElement("filename", doc.FileName),
                new XElement("filesize", doc.Bytes.Length),
                new XElement("sharetime", found.ShareTime.ToString("s")),
                new XElement("expiretime", found.ExpireTime?.ToString("s") ?? ""),
                new XElement("firstdownload", ""),
                new XElement("latestdownload", ""),
                new XElement("comment", found.Comment),
                new XElement("downloadlimit", found.DownloadLimit?.ToString() ?? "0"),
                new XElement("downloadcount", found.DownloadCount),
                new XElement("sendercanceled", found.Canceled),
                new XElement("expired", expired),
                new XElement("maxdownload", maxDownload),
                new XElement("finished", found.Canceled || expired || maxDownload)))));
    }
    return Error("400", "Unknown request " + kind);
}

static object[] Ok(params object[] content) =>
    new object[] { new XElement("result", "ok"), new XElement("errcode", "0"), new XElement("errmsg", ""), content };

static object[] Error(string code, string message) =>
    new object[] { new XElement("result", "error"), new XElement("errcode", code), new XElement("errmsg", message) };

static string Md5(string input) =>
    Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(input)));

record Document(string Session, string Folder, string FileName, byte[] Bytes);

class Share
{
    public List<Document> Documents { get; set; }
    public string Comment { get; set; }
    public string Password { get; set; }
    public int? DownloadLimit { get; set; }
    public int DownloadCount { get; set; }
    public DateTime ShareTime { get; set; }
    public DateTime? ExpireTime { get; set; }
    public bool Canceled { get; set; }
}
