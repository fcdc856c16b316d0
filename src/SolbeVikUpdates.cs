/*
 * Downloads, verifies and installs game content updates listed in an RSA-signed manifest, and
 * records the installed release number in small version files under the game root. Apply takes an
 * exclusive lock file and calls ApplyLocked, which fetches the manifest through Download and
 * checks it with ReadManifest. It stages each changed file under hash-derived names, verifies it
 * with Matches, and swaps it into place with File.Replace, keeping a backup for rollback. A change
 * to the launcher executable is deferred: the signed manifest is saved and a copied helper process
 * runs FinishLauncherUpdate once this process has exited. A pending-version file marks an update
 * in progress across those steps, and NeedsRecovery reports it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Cache;

/// <summary>
/// All members are static; the root folder passed in is the only per-call state, and every file and
/// folder name below is relative to it.
/// </summary>
internal static class SolbeVikUpdates
{
    /// <summary>
    /// Paths are appended by plain concatenation, so the URL must end with a slash, e.g. BaseUrl +
    /// "7/" + name.
    /// </summary>
    private static readonly string BaseUrl =
        Environment.GetEnvironmentVariable("SOLBEVIK_UPDATE_URL") ?? "https://game-updates.example/updates/";
    /// <summary>
    /// VersionFile holds the last fully installed release, PendingFile the release being installed
    /// between staging and completion; PreviousVersionFile is only read, as a rollback floor and in
    /// NeedsRecovery.
    /// </summary>
    private const string VersionFile = ".solbevik-content-version";
    private const string PreviousVersionFile = ".solbevik-version";
    private const string PendingFile = ".solbevik-update-pending";
    private const string LauncherFile = "SOLBEVIK-Launcher.exe";
    /// <summary>
    /// Holds .part downloads and .bak backups; FinishLauncherUpdate refuses to run unless its own
    /// folder has exactly this name.
    /// </summary>
    private const string StageDirectory = ".solbevik-update-stage";
    private const string RestartManifest = "launcher-manifest.txt";

    // Manifest format:
    // SOLBEVIK-UPDATES-1
    // release number
    // relative game path<TAB>file size<TAB>SHA-256
    // Release payloads are stored under /updates/<release>/<relative path>.
    // The envelope starts with base64(SHA-256 RSA signature of manifest bytes) + LF,
    // followed by those exact manifest bytes. Authenticity/signature failure is fatal.
    private sealed class Asset
    {
        /// <summary>
        /// Filled only by ReadManifest: Name is a validated forward-slash relative path, Size is 1
        /// byte to 16 GiB, Hash is 64 lowercase hex characters.
        /// </summary>
        internal string Name;
        internal long Size;
        internal string Hash;
    }

    /// <summary>
    /// Returns a status message, or null when a helper was started; that helper then waits up to 30
    /// seconds for this process to exit before replacing the launcher.
    /// </summary>
    internal static string Apply(string root, Action<string, int> progress)
    {
        string lockFile = Path.Combine(root, ".solbevik-update.lock");
        // Checked before opening so a linked or junctioned lock path is refused instead of
        // followed.
        RejectReparsePoint(lockFile);
        // A second launcher instance fails instead of updating files under an active game.
        using(
            FileStream handle = new FileStream(
                lockFile,
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None)
        )
        {
            // The update is applied under the same lock that prevents two launchers from updating
            // together.
            return ApplyLocked(root, progress);
        }
    }
    /// <summary>
    /// Runs in two passes over the manifest: first finding files whose size or hash differ, then
    /// downloading and verifying those into the stage before any game file is replaced.
    /// </summary>
    private static string ApplyLocked(
        string root,
        Action<string, int> progress)
    {
        byte[] signedManifest;
        using(MemoryStream envelope = new MemoryStream())
        {
            // The manifest is capped at 512 KiB, the same cap ReadManifest applies, and has no
            // progress callback, which also gives curl its short 10-second limit.
            Download(
                new Uri(BaseUrl + "content-manifest.txt"),
                envelope,
                512L * 1024,
                null);
            signedManifest = envelope.ToArray();
        }
        int manifestRelease;
        // The signature is verified here, before any local state is read or changed.
        var signedAssets = ReadManifest(signedManifest, out manifestRelease);
        string contentVersionFile = Path.Combine(root, VersionFile);
        string pendingVersionFile = Path.Combine(root, PendingFile);
        // ReadVersion returns 0 for a missing file, so a fresh install has current 0 and pending
        // 0.
        int currentVersion = ReadVersion(contentVersionFile);
        int installingVersion = ReadVersion(pendingVersionFile);
        // Example: with release 5 installed, a manifest for 4 throws; a manifest for 5 while an
        // interrupted 6 is pending also throws.
        if(
            // A replayed older signed manifest cannot roll back over a completed newer release
            manifestRelease < Math.Max(
                currentVersion,
                ReadVersion(Path.Combine(
                    root,
                    PreviousVersionFile))) ||
            manifestRelease < installingVersion)
            throw new InvalidDataException("Older SOLBEVIK release.");
        // A pending file forces another pass even at the same release, rechecking every file and
        // completing the interrupted install.
        if(manifestRelease == currentVersion && installingVersion == 0)
            return "اللعبة محدّثة.";
        string stage = Path.Combine(root, StageDirectory);
        Directory.CreateDirectory(stage);
        RejectReparsePoint(stage);
        var missingAssets = new List<Asset>();
        long totalBytes = 0;
        // Files already matching size and hash are skipped, so totalBytes counts only what must be
        // installed; checked makes an overflow throw instead of wrapping.
        foreach(var asset in signedAssets)
        {
            string file = Destination(root, asset.Name);
            if(File.Exists(file) && Matches(file, asset))
                continue;
            missingAssets.Add(asset);
            checked { totalBytes += asset.Size; }
        }
        long finishedBytes = 0;
        for(int index = 0; index < missingAssets.Count; index++)
        {
            var asset = missingAssets[index];
            // The staged name includes the expected hash, so a leftover .part from an interrupted
            // run is reused only if it matches this exact content.
            string temporaryFile = PayloadPath(stage, asset);
            RejectReparsePoint(temporaryFile);
            if(File.Exists(temporaryFile) && Matches(temporaryFile, asset))
            {
                checked { finishedBytes += asset.Size; }
                continue;
            }
            string label = "تحميل الملف " + (index + 1) + " من " + missingAssets.Count +
                " · " + asset.Name;
            // totalBytes is above zero here because every missing asset has size of at least 1;
            // e.g. 300 of 1200 bytes done gives 25.
            progress(label, (int)(finishedBytes * 100 / totalBytes));
            using(
                FileStream output = new FileStream(
                    temporaryFile,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None)
            )
            {
                // E.g. release 7 and "data/maps.pak" fetch BaseUrl + "7/data/maps.pak", capped at
                // the signed size; the callback stays at most 99 until verification.
                Download(
                    new Uri(BaseUrl + manifestRelease.ToString(
                        CultureInfo.InvariantCulture) +
                        "/" +
                        asset.Name),
                    output,
                    asset.Size,
                    bytes => progress(label,
                        Math.Min(
                            99,
                            (int)((finishedBytes + bytes) * 100 / totalBytes))));
            }
            // A failed file stays in the stage and is overwritten through FileMode.Create on the
            // next run.
            if(!Matches(temporaryFile, asset))
                throw new InvalidDataException("SOLBEVIK file integrity check failed.");
            checked { finishedBytes += asset.Size; }
        }
        if(missingAssets.Count > 0)
            progress("نتثبّت من الملفات ونثبّت التحديث…", -1);
        // Written before the first replacement, so any interruption from here leaves the marker
        // that NeedsRecovery detects and a later Apply resumes.
        WriteVersion(pendingVersionFile, manifestRelease);
        var replacedAssets = new List<Asset>();
        try
        {
            Asset launcherAsset = null;
            // replacedAssets records each completed swap in manifest order so the catch block can
            // undo them in reverse.
            foreach(var asset in missingAssets)
            {
                if(asset.Name.Equals(
                    LauncherFile,
                    StringComparison.OrdinalIgnoreCase))
                {
                    // Defer launcher.exe itself. Its already-verified signed manifest is saved
                    // and applied by a copy of this launcher in the stage folder.
                    launcherAsset = asset;
                    continue;
                }
                string finalFile = Destination(root, asset.Name);
                string temporaryFile = PayloadPath(stage, asset);
                string replacedFile = BackupPath(stage, asset);
                RejectReparsePoint(replacedFile);
                if(!File.Exists(temporaryFile))
                    throw new IOException("Missing staged file.");
                // An existing file is kept as a backup in the stage; a new file has no backup, so
                // rollback deletes it.
                if(File.Exists(finalFile))
                    File.Replace(temporaryFile, finalFile, replacedFile);
                else
                    File.Move(temporaryFile, finalFile);
                replacedAssets.Add(asset);
            }
            if(launcherAsset != null)
            {
                string savedManifest = Path.Combine(stage, RestartManifest);
                RejectReparsePoint(savedManifest);
                // The saved bytes include the signature line, so the helper verifies them again
                // through ReadManifest.
                File.WriteAllBytes(savedManifest, signedManifest);
                // Format "N" gives 32 lowercase hex digits, matching the pattern
                // FinishLauncherUpdate requires of its own name.
                string helperName = "SOLBEVIK-UpdateHelper-" + Guid.NewGuid().ToString("N") +
                    ".exe";
                string helper = Path.Combine(stage, helperName);
                // The running executable cannot replace itself, so a private copy finishes the update.
                File.Copy(Assembly.GetExecutingAssembly().Location, helper);
                // The helper waits on this id so it replaces the launcher only after this process
                // exits.
                string parentId = Process.GetCurrentProcess().Id.ToString(
                    CultureInfo.InvariantCulture);
                // Leave current/pending versions untouched. The helper later advances them.
                using(
                    Process helperProcess = Process.Start(
                        new ProcessStartInfo(helper,
                            "--finish-launcher-update " + parentId)
                        {
                            UseShellExecute = false,
                            WorkingDirectory = root
                        })
                )
                {
                    if(helperProcess == null)
                        throw new IOException("Could not launch SOLBEVIK update helper.");
                }
                // Returns before the version files change and before backup cleanup; the other
                // files are already in place and FinishLauncherUpdate advances the versions.
                return null;
            }
            // The version is written before pending is deleted; a crash between them leaves both
            // at the same release, which the check at the top completes on the next run.
            WriteVersion(contentVersionFile, manifestRelease);
            File.Delete(pendingVersionFile);
        }
        catch
        {
            // Undo in reverse order: restore a backup over the new file, or delete a file that did
            // not exist before. The pending file is kept, so recovery is still reported.
            for(int index = replacedAssets.Count - 1; index >= 0; index--)
            {
                var asset = replacedAssets[index];
                string finalFile = Destination(root, asset.Name);
                string replacedFile = BackupPath(stage, asset);
                if(File.Exists(replacedFile))
                    File.Replace(replacedFile, finalFile, null);
                else
                    File.Delete(finalFile);
            }
            throw;
        }
        // Runs for every manifest entry after the commit; a backup that cannot be deleted is left
        // because the update has already succeeded.
        foreach(var asset in signedAssets)
        {
            string replacedFile = BackupPath(stage, asset);
            try { File.Delete(replacedFile); }
            catch(IOException) { }
            catch(UnauthorizedAccessException) { }
        }
        return missingAssets.Count > 0 ? "تمّ تثبيت تحديث اللعبة." : "اللعبة محدّثة.";
    }
    /// <summary>
    /// Runs inside the helper copy started by ApplyLocked, with the launcher's process id as
    /// argument.
    /// </summary>
    internal static void FinishLauncherUpdate(int parentId)
    {
        string helper = Assembly.GetExecutingAssembly().Location;
        string stage = Path.GetDirectoryName(helper);
        // Never let a forged local command touch arbitrary files outside the private stage.
        if(!string.Equals(Path.GetFileName(stage), StageDirectory,
               StringComparison.OrdinalIgnoreCase) ||
            !Regex.IsMatch(Path.GetFileName(helper),
                @"\ASOLBEVIK-UpdateHelper-[0-9a-f]{32}\.exe\z"))
            throw new IOException("Invalid SOLBEVIK helper location.");
        string root = Path.GetDirectoryName(stage);
        RejectReparsePoint(stage);
        try
        {
            // GetProcessById throws ArgumentException when no such process runs, which is treated
            // as already exited.
            using(Process parent = Process.GetProcessById(parentId))
            {
                if(!parent.WaitForExit(30000))
                    throw new IOException("SOLBEVIK launcher has not closed.");
            }
        }
        catch(ArgumentException) { }
        // The same lock as Apply, so no launcher can start updating while the executable is
        // swapped.
        string lockFile = Path.Combine(root, ".solbevik-update.lock");
        RejectReparsePoint(lockFile);
        string target = Path.Combine(root, LauncherFile);
        using(
            FileStream handle = new FileStream(
                lockFile,
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None)
        )
        {
            string savedManifest = Path.Combine(stage, RestartManifest);
            RejectReparsePoint(savedManifest);
            // Size is capped before reading, matching the limit ReadManifest enforces.
            if(new FileInfo(savedManifest).Length > 512L * 1024)
                throw new IOException("Invalid restart manifest.");
            int release;
            var assets = ReadManifest(File.ReadAllBytes(savedManifest), out release);
            string pending = Path.Combine(root, PendingFile);
            string current = Path.Combine(root, VersionFile);
            // Example: saved release 7, pending 7 and current 6 proceed; a pending 8 or a current
            // 8 means a stale saved manifest and is refused.
            if(ReadVersion(pending) != release ||
               ReadVersion(current) > release)
                throw new IOException("Unexpected SOLBEVIK release state.");
            Asset launcherAsset = assets.Find(asset =>
                asset.Name.Equals(LauncherFile, StringComparison.OrdinalIgnoreCase));
            if(launcherAsset == null)
                throw new IOException("No signed launcher update.");
            RejectReparsePoint(target);
            string backup = BackupPath(stage, launcherAsset);
            string replacement = PayloadPath(stage, launcherAsset);
            RejectReparsePoint(replacement);
            RejectReparsePoint(backup);
            // The staged launcher is hashed again, since it sat in the stage while the parent was
            // running.
            if(!Matches(replacement, launcherAsset))
                throw new IOException("Launcher checksum mismatch.");
            // The old launcher goes to the backup path so the catch below can put it back.
            File.Replace(replacement, target, backup);
            // If the version files cannot be written, the previous launcher is restored.
            try
            {
                WriteVersion(current, release);
                File.Delete(pending);
            }
            catch
            {
                File.Replace(backup, target, null);
                throw;
            }
        }
        // Started after the lock is released, so the new launcher can take the lock itself.
        using(
            Process restart = Process.Start(new ProcessStartInfo(target)
            {
                UseShellExecute = false,
                WorkingDirectory = root
            })
        )
        {
            if(restart == null)
                throw new IOException("Could not reopen the SOLBEVIK launcher.");
        }
    }
    /// <summary>
    /// True while an install is pending, or when only the older version marker exists, e.g.
    /// PreviousVersionFile present but VersionFile missing.
    /// </summary>
    internal static bool NeedsRecovery(string root)
    {
        return File.Exists(Path.Combine(root, PendingFile)) ||
            (File.Exists(Path.Combine(root, PreviousVersionFile)) &&
             !File.Exists(Path.Combine(root, VersionFile)));
    }

    /// <summary>
    /// Derived from the lowercased name only, so one backup slot serves a file across releases and
    /// letter cases, matching the case-insensitive duplicate check in ReadManifest.
    /// </summary>
    private static string BackupPath(string stage, Asset asset)
    {
        using(var hash = SHA256.Create())
        {
            string name = Hex(hash.ComputeHash(
                Encoding.UTF8.GetBytes(asset.Name.ToLowerInvariant())));
            return Path.Combine(stage, name + ".bak");
        }
    }
    /// <summary>
    /// Name and expected hash, separated by NUL, are hashed together, so new content under the same
    /// name gets a new .part file.
    /// </summary>
    private static string PayloadPath(string stage, Asset asset)
    {
        using(var hash = SHA256.Create())
        {
            string claim = asset.Name.ToLowerInvariant() + "\0" + asset.Hash;
            return Path.Combine(stage, Hex(hash.ComputeHash(Encoding.UTF8.GetBytes(claim))) +
                ".part");
        }
    }
    /// <summary>
    /// Every component is checked, e.g. "data/maps.pak" checks root\data and then
    /// root\data\maps.pak; parent folders are created even when only comparing.
    /// </summary>
    private static string Destination(string root, string name)
    {
        string current = root;
        foreach(string part in name.Split('/'))
        {
            current = Path.Combine(current, part);
            RejectReparsePoint(current);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(current));
        return current;
    }
    /// <summary>
    /// Missing paths pass, because GetAttributes throws the caught not-found exceptions; only
    /// existing reparse points are refused.
    /// </summary>
    private static void RejectReparsePoint(string path)
    {
        try
        {
            if((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Unsupported redirected game path.");
        }
        catch(FileNotFoundException) { }
        catch(DirectoryNotFoundException) { }
    }
    /// <summary>
    /// NumberStyles.None refuses signs and whitespace, so "7" reads as 7 but "7\n", "-1" and "0"
    /// throw.
    /// </summary>
    private static int ReadVersion(string file)
    {
        RejectReparsePoint(file);
        if(!File.Exists(file))
            return 0;
        int value;
        if(!int.TryParse(
               File.ReadAllText(file),
               NumberStyles.None,
               CultureInfo.InvariantCulture,
               out value) || value < 1)
            throw new InvalidDataException("Invalid local update state.");
        return value;
    }
    /// <summary>
    /// The number goes to a temporary file and is then swapped in, so the version file holds either
    /// the old or the new text.
    /// </summary>
    private static void WriteVersion(string path, int version)
    {
        string temporary = path + ".tmp";
        RejectReparsePoint(temporary);
        File.WriteAllText(temporary, version.ToString(CultureInfo.InvariantCulture));
        if(File.Exists(path))
            File.Replace(temporary, path, null);
        else
            File.Move(temporary, path);
    }
    /// <summary>
    /// Lowercase with no separators: a SHA-256 gives 64 characters, the form the manifest pattern
    /// demands.
    /// </summary>
    private static string Hex(byte[] hash)
    {
        return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// The size check comes first, so wrong-size files are rejected without hashing.
    /// </summary>
    private static bool Matches(string path, Asset asset)
    {
        if(new FileInfo(path).Length != asset.Size)
            return false;
        using(FileStream contents = File.OpenRead(path))
            using(var hash = SHA256.Create())
            return Hex(hash.ComputeHash(contents)) == asset.Hash;
    }

    /// <summary>
    /// sizeLimit is a hard cap on written bytes; progress receives the byte count, only when the
    /// whole percentage of sizeLimit changes.
    /// </summary>
    private static void Download(
        Uri uri,
        Stream target,
        long sizeLimit,
        Action<long> progress)
    {
        // The Windows curl client is preferred for HTTPS when it is present.
        string nativeClient = Path.Combine(Environment.SystemDirectory, "curl.exe");
        // Only https URLs use curl, and only when it exists in the system folder; otherwise
        // HttpWebRequest is used.
        if(
            uri.Scheme == Uri.UriSchemeHttps &&
            File.Exists(nativeClient)
        )
        {
            DownloadWithWindowsCurl(
                nativeClient,
                uri,
                target,
                sizeLimit,
                progress);
            return;
        }
        // This sets the protocol for the whole process, not just this request.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        var request = (HttpWebRequest)WebRequest.Create(uri);
        // Without auto-redirect a 3xx response reaches the status check below and is refused; a
        // null proxy connects directly.
        request.AllowAutoRedirect = false;
        request.Proxy = null;
        request.Timeout = 12000;
        request.ReadWriteTimeout = 15000;
        // Never let a caching proxy serve an older copy after a hotfix.
        request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        using(HttpWebResponse response = (HttpWebResponse)request.GetResponse())
        using(Stream source = response.GetResponseStream())
        {
            // Reject redirects, oversized bodies, and lengthened streams before writing.
            if(response.StatusCode != HttpStatusCode.OK ||
               response.ContentLength > sizeLimit)
                throw new InvalidDataException("Unexpected SOLBEVIK download response.");
            byte[] buffer = new byte[128 * 1024];
            long copied = 0;
            int lastPercent = 0;
            int read;
            while((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                copied += read;
                if(copied > sizeLimit)
                    throw new InvalidDataException("SOLBEVIK download exceeded its advertised size.");
                target.Write(buffer, 0, read);
                int percent = (int)(copied * 100 / sizeLimit);
                if(progress != null && percent != lastPercent)
                {
                    lastPercent = percent;
                    progress(copied);
                }
            }
        }
    }
    /// <summary>
    /// --disable ignores curl config files, --fail turns HTTP errors into a nonzero exit, and
    /// --max-filesize refuses bodies that announce a larger size; the total time is 10 seconds
    /// without a callback, else 900.
    /// </summary>
    private static void DownloadWithWindowsCurl(
        string executable,
        Uri uri,
        Stream target,
        long sizeLimit,
        Action<long> progress)
    {
        string advertisedSize = sizeLimit.ToString(CultureInfo.InvariantCulture);
        ProcessStartInfo start = new ProcessStartInfo(
            executable,
            // Stalls and the overall transfer time are bounded.
            "--disable --silent --fail --proto =https --connect-timeout 12 --speed-time 15 " +
            "--speed-limit 1024 --max-time " +
            (progress == null ? "10" : "900") + " --max-filesize " + advertisedSize + " -- \"" +
            uri.AbsoluteUri + "\"")
        { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
        using(Process client = Process.Start(start))
        {
            if(client == null)
                throw new WebException("Could not start the Windows HTTPS client.");
            try
            {
                byte[] buffer = new byte[128 * 1024];
                long copied = 0;
                int lastPercent = -1;
                // Output is streamed through the same cap as the HttpWebRequest path, so an
                // unannounced larger body still fails.
                using(Stream source = client.StandardOutput.BaseStream)
                {
                    int read;
                    while((read = source.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        copied += read;
                        if(copied > sizeLimit)
                            throw new InvalidDataException(
                                "SOLBEVIK download exceeded its advertised size.");
                        target.Write(buffer, 0, read);
                        if(progress != null)
                        {
                            int percent = (int)(copied * 100 / sizeLimit);
                            if(percent != lastPercent)
                            {
                                lastPercent = percent;
                                progress(copied);
                            }
                        }
                    }
                }
                // After output ends, curl has 3 seconds to exit and must exit with 0, so partial
                // or failed transfers throw.
                if(!client.WaitForExit(3000) || client.ExitCode != 0)
                    throw new WebException(
                        "Windows could not complete the SOLBEVIK HTTPS request.");
            }
            finally
            {
                // Kills curl if it is still running, for instance after the size cap threw
                // mid-stream.
                if(!client.HasExited)
                    client.Kill();
            }
        }
    }
    /// <summary>
    /// Throws on a bad signature or format; the parsed entries are discarded.
    /// </summary>
    internal static void VerifyManifestFile(string path)
    {
        int release;
        ReadManifest(File.ReadAllBytes(path), out release);
    }
    /// <summary>
    /// The envelope is a base64 signature line, one LF, then the signed manifest bytes, verified
    /// before any of them are parsed.
    /// </summary>
    private static List<Asset> ReadManifest(byte[] envelope, out int release)
    {
        if(envelope.Length > 512 * 1024)
            throw new InvalidDataException("SOLBEVIK manifest too large.");
        // The first LF ends the signature, which must be 1 to 1024 bytes long.
        int separator = Array.IndexOf(envelope, (byte)0x0A);
        // Signatures are small base64 text; never allow oversized signature lines.
        if(separator < 1 || separator > 1024)
            throw new InvalidDataException("Invalid update envelope.");
        byte[] signature = Convert.FromBase64String(
            Encoding.ASCII.GetString(envelope, 0, separator));
        byte[] manifest = new byte[envelope.Length - separator - 1];
        Buffer.BlockCopy(envelope, separator + 1, manifest, 0, manifest.Length);
        // The public key is read as XML from the "updatePublicKey" embedded resource;
        // PersistKeyInCsp false keeps it out of a stored key container.
        using(
            var publicKey =
                new RSACryptoServiceProvider(new CspParameters(24))
        )
            using(
            var key =
                new StreamReader(
                    Assembly.GetExecutingAssembly()
                        .GetManifestResourceStream("updatePublicKey")))
        {
            publicKey.PersistKeyInCsp = false;
            publicKey.FromXmlString(key.ReadToEnd());
            if(!publicKey.VerifyData(manifest, "SHA256", signature))
                throw new InvalidDataException("Invalid SOLBEVIK signature.");
        }
        // Strict UTF-8 throws on invalid bytes; 2051 lines allow the header, release, 2048 entries
        // and one trailing empty line. A CR left by CRLF fails parsing, e.g. "7\r".
        string[] lines = new UTF8Encoding(false, true).GetString(manifest).Split('\n');
        // The number of manifest lines is bounded.
        if(lines.Length < 3 || lines.Length > 2051 ||
           lines[0] != "SOLBEVIK-UPDATES-1" ||
           !int.TryParse(lines[1],
               NumberStyles.None,
               CultureInfo.InvariantCulture,
               out release) ||
           release < 1)
            throw new InvalidDataException("Invalid SOLBEVIK manifest.");
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<Asset>();
        for(int index = 2; index < lines.Length; index++)
        {
            // Only a final empty line from a trailing LF is allowed; an empty line elsewhere has
            // one field and fails.
            if(index == lines.Length - 1 && lines[index].Length == 0)
                break;
            // names.Add fails on a repeated path in any letter case, so no two entries share a
            // destination or backup file.
            string[] fields = lines[index].Split('\t');
            long size;
            // Every downloaded path and size is part of the signed contract.
            if(
                fields.Length != 3 ||
                !ValidAssetPath(fields[0]) ||
                !names.Add(fields[0]) ||
                !long.TryParse(fields[1],
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out size) ||
                size < 1 ||
                // Keep entries bounded to 16 GiB.
                size > 16L * 1024 * 1024 * 1024 ||
                !Regex.IsMatch(fields[2], @"\A[0-9a-f]{64}\z"))
                throw new InvalidDataException("Invalid SOLBEVIK manifest entry.");
            result.Add(new Asset { Name = fields[0], Size = size, Hash = fields[2] });
        }
        return result;
    }
    /// <summary>
    /// Each component must start with a letter, digit or underscore, so "..", leading dots, drive
    /// letters, backslashes and absolute paths never pass; 220 characters is the maximum.
    /// </summary>
    private static bool ValidAssetPath(string path)
    {
        if(path.Length > 220 ||
           !Regex.IsMatch(path,
               @"\A[A-Za-z0-9_][A-Za-z0-9_.-]*(/[A-Za-z0-9_][A-Za-z0-9_.-]*)*\z"))
            return false;
        // E.g. "CON.txt" and "data." are refused, while "CONSOLE" passes because a device name
        // must be followed by a dot or the end.
        foreach(string component in path.Split('/'))
        {
            // Windows silently strips trailing dots/spaces and reserves these device names.
            if(component.EndsWith(".", StringComparison.Ordinal) ||
               Regex.IsMatch(component,
                   @"\A(?:CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|\z)",
                   RegexOptions.IgnoreCase))
                return false;
        }
        return true;
    }
}
