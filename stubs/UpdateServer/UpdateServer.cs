// Stand-in for the SOLBEVIK update server, for development and tests only: it lists a release
// folder in the manifest format that SolbeVikUpdates reads, signs it with the development key
// beside this file, and serves the manifest and the folder's files on 127.0.0.1.
// Start: mono UpdateServer.exe <release folder> <release> <port>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

public sealed class UpdateServer : IDisposable
{
    private readonly HttpListener listener = new HttpListener();
    private readonly string folder;
    private readonly string release;
    private readonly byte[] envelope;
    private readonly HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);

    public UpdateServer(string folder, int release, int port)
    {
        this.folder = Path.GetFullPath(folder);
        this.release = release.ToString(CultureInfo.InvariantCulture);
        var manifest = new StringBuilder("SOLBEVIK-UPDATES-1\n" + this.release + "\n");
        var files = Directory.GetFiles(this.folder, "*", SearchOption.AllDirectories);
        Array.Sort(files, StringComparer.Ordinal);
        foreach(string file in files)
        {
            string name = file.Substring(this.folder.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
            names.Add(name);
            using(FileStream contents = File.OpenRead(file))
            using(var hash = SHA256.Create())
                manifest.Append(name + "\t" + contents.Length.ToString(CultureInfo.InvariantCulture) + "\t" +
                    BitConverter.ToString(hash.ComputeHash(contents)).Replace("-", "").ToLowerInvariant() + "\n");
        }
        envelope = Sign(new UTF8Encoding(false).GetBytes(manifest.ToString()));
        listener.Prefixes.Add("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/updates/");
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    // The envelope that the launcher checks: base64 of the RSA PKCS#1 v1.5 SHA-256 signature, LF,
    // then the manifest bytes as signed.
    public static byte[] Sign(byte[] manifest)
    {
        using(var key = new RSACryptoServiceProvider())
        using(var text = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("updatePrivateKey")))
        {
            key.PersistKeyInCsp = false;
            key.FromXmlString(text.ReadToEnd());
            byte[] signature = Encoding.ASCII.GetBytes(Convert.ToBase64String(key.SignData(manifest, "SHA256")) + "\n");
            byte[] result = new byte[signature.Length + manifest.Length];
            Buffer.BlockCopy(signature, 0, result, 0, signature.Length);
            Buffer.BlockCopy(manifest, 0, result, signature.Length, manifest.Length);
            return result;
        }
    }

    private void Serve()
    {
        while(true)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); }
            catch(HttpListenerException) { return; }
            catch(ObjectDisposedException) { return; }
            using(HttpListenerResponse response = context.Response)
            {
                string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                string prefix = "/updates/" + release + "/";
                byte[] body = null;
                if(path == "/updates/content-manifest.txt")
                    body = envelope;
                else if(path.StartsWith(prefix, StringComparison.Ordinal) && names.Contains(path.Substring(prefix.Length)))
                    body = File.ReadAllBytes(Path.Combine(folder, path.Substring(prefix.Length)));
                response.StatusCode = body == null ? 404 : 200;
                // Each test starts a new server on the same port, so no connection is kept for the next.
                response.KeepAlive = false;
                if(body != null)
                {
                    response.ContentLength64 = body.Length;
                    response.OutputStream.Write(body, 0, body.Length);
                }
            }
        }
    }

    public void Dispose()
    {
        listener.Close();
    }

    public static void Main(string[] args)
    {
        using(new UpdateServer(args[0], int.Parse(args[1], CultureInfo.InvariantCulture), int.Parse(args[2], CultureInfo.InvariantCulture)))
        {
            Console.WriteLine("Serving " + args[0] + " as release " + args[1] + " on http://127.0.0.1:" + args[2] + "/updates/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
