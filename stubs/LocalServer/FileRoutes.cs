// Stand-in for the file server the update zip is downloaded from (app/info WinUrl): GET /files/{name} serves
// {files}/{name} from the data file's "files" folder; a missing {name}.zip is made on the fly from the folder
// {files}/{name}/ (its contents at the zip's root, as the updater unzips them over the install folder).
using System.IO.Compression;
using System.Net;

namespace LocalServer;

public sealed partial class Server
{
    Reply Files(HttpListenerRequest req, string path)
    {
        if (req.HttpMethod is not ("GET" or "HEAD")) return NotFound(path);
        string root = Path.GetFullPath(Path.Combine(dataDir, (string?)data["files"] ?? "files")) + Path.DirectorySeparatorChar;
        string file = Path.GetFullPath(Path.Combine(root, path["/files/".Length..]));
        if (!file.StartsWith(root)) return NotFound(path);

        if (File.Exists(file))
            return new Reply(200, File.ReadAllBytes(file), file.EndsWith(".zip") ? "application/zip" : "application/octet-stream");
        string folder = file.EndsWith(".zip") ? file[..^4] : "";
        if (!Directory.Exists(folder)) return NotFound(path);

        using var zip = new MemoryStream();
        ZipFile.CreateFromDirectory(folder, zip, CompressionLevel.Optimal, includeBaseDirectory: false);
        return new Reply(200, zip.ToArray(), "application/zip");
    }
}
