/*
 * Keeps content-addressed copies of files on a network share, with a local cache and one JSON
 * metadata row per file in the pelbevan_pref table. AddFile hashes the source with SHA-256 and
 * handles duplicates: if a non-deleted row already has that hash, it records a reference row and
 * returns the existing id. Otherwise it caches the file, pushes it to the share (or stages it in
 * an outbox when the push throws) and inserts a metadata row. GetLocalPath serves files from the
 * cache and refills the cache from the share. DrainOutbox retries staged uploads, and
 * TrimLocalCache evicts cached files by last access time.
 */
using Newtonsoft.Json;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace ZendeRix.cs
{
    public static class PelbevanFileManager
    {
        private const string ModeFile = "PelbevanFile";
        private const string ModeFileRef = "PelbevanFileRef";
        private const string OutboxSubdir = "_outbox";
        /// <summary>
        /// Serialized as the moredetails JSON; the lower-case property names become the JSON keys
        /// that GetIdBySha's LIKE patterns and ClearPendingFlag's '$.rel' and '$.pending' paths
        /// depend on. rel is the same relative path under both the cache and the share.
        /// </summary>
        private sealed class FileMeta
        {
            public string sha { get; set; } = "";
            public string orig { get; set; } = "";
            public long size { get; set; }
            public string category { get; set; } = "";
            public string ref_id { get; set; } = "";
            public string rel { get; set; } = "";
            public string user { get; set; } = "";
            public string sys { get; set; } = "";
            public string uploaded_at { get; set; } = "";
            public bool pending { get; set; }
            public bool deleted { get; set; }
        }

        /// <summary>
        /// GetLocalPath, AddFile and DrainOutbox return early or throw when this is false;
        /// SoftDelete and TrimLocalCache do not check it.
        /// </summary>
        public static bool Enabled =>
            SettingsModel._PelbevanSet.FileServerEnabled &&
            !string.IsNullOrWhiteSpace(SettingsModel._PelbevanSet.FileServerShareRoot);

        public static string ShareRoot => SettingsModel._PelbevanSet.FileServerShareRoot ?? "";

        public static string LocalCacheDir
        {
            get
            {
                // A blank setting falls back to LocalApplicationData\PelbeVan\FileCache.
                string configured = SettingsModel._PelbevanSet.FileServerLocalCache;
                if (!string.IsNullOrWhiteSpace(configured))
                    return configured;
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "PelbeVan", "FileCache");
            }
        }

        public static bool IsShareReachable()
        {
            if (!Enabled) return false;
            // Any exception while probing the share is reported as unreachable rather than thrown.
            try { return Directory.Exists(ShareRoot); }
            catch { return false; }
        }

        public static async Task<string?> GetLocalPath(long fileId)
        {
            if (!Enabled) return null;
            FileMeta? meta = await LoadMeta(fileId);
            if (meta == null || meta.deleted) return null;

            string localPath = Path.Combine(LocalCacheDir, meta.rel);
            // A cached copy is accepted when its length equals meta.size; the hash is checked only
            // after a fresh copy from the share.
            if (File.Exists(localPath))
            {
                try
                {
                    if (new FileInfo(localPath).Length == meta.size)
                        return localPath;
                }
                catch { }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
            string sharePath = Path.Combine(ShareRoot, meta.rel);
            if (!File.Exists(sharePath))
            {
                MessageBox2.GetService().Debug($"FileMgr: missing on share {sharePath}");
                return null;
            }

            await CopyAsync(sharePath, localPath);
            string h = await Sha256FileAsync(localPath);
            // Sha256FileAsync yields lower-case hex, so the comparison ignores case. On a mismatch
            // the copy is deleted, so the next call fetches it again.
            if (!string.Equals(h, meta.sha, StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(localPath); } catch { }
                MessageBox2.GetService().Debug($"FileMgr: hash mismatch for {meta.rel}");
                return null;
            }

            return localPath;
        }

        public static async Task<long> AddFile(string sourcePath, string category, string? refId)
        {
            if (!Enabled)
                throw new InvalidOperationException("FileServer is disabled in Settings.");
            if (!File.Exists(sourcePath))
                throw new FileNotFoundException(sourcePath);

            // Duplicates are found by content, not by name: the same bytes added under another
            // category return the existing id and add only a reference row.
            string sha = await Sha256FileAsync(sourcePath);
            long size = new FileInfo(sourcePath).Length;
            string orig = Path.GetFileName(sourcePath);
            string ext = Path.GetExtension(sourcePath);

            long existingId = await GetIdBySha(sha);
            if (existingId > 0)
            {
                await LinkRef(existingId, category, refId);
                return existingId;
            }

            // Example: category "docs", a hash starting "ab12" and extension ".pdf" give
            // "docs/ab/ab12….pdf". The two-character prefix spreads files over at most 256
            // subfolders per category.
            string rel = $"{category}/{sha.Substring(0, 2)}/{sha}{ext}".Replace('\\', '/');
            string localPath = Path.Combine(LocalCacheDir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);

            // Skips the copy when the source already is the cache file, so a file is never copied
            // onto itself.
            if (!string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(localPath),
                               StringComparison.OrdinalIgnoreCase))
                File.Copy(sourcePath, localPath, overwrite: true);

            bool pending = false;
            // Any exception from the push marks the row pending and keeps a copy in the outbox;
            // the row is still inserted, so the caller gets an id either way.
            try
            {
                await PushToShareAsync(localPath, rel);
            }
            catch (Exception ex)
            {
                pending = true;
                StageToOutbox(localPath, rel);
                MessageBox2.GetService().Debug($"FileMgr: share unreachable, staged to outbox ({ex.Message})");
            }

            var meta = new FileMeta
            {
                sha = sha,
                orig = orig,
                size = size,
                category = category,
                ref_id = refId ?? "",
                rel = rel,
                user = PelbevanPref._runtime.LoginData?.userId ?? "",
                sys = Environment.MachineName,
                uploaded_at = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                pending = pending,
                deleted = false
            };
            // Yields 0 when the database does not return a numeric id.
            return await InsertFileRow(meta);
        }

        public static async Task DrainOutbox()
        {
            if (!Enabled || !IsShareReachable()) return;
            string outboxRoot = Path.Combine(LocalCacheDir, OutboxSubdir);
            if (!Directory.Exists(outboxRoot)) return;

            foreach (string file in Directory.EnumerateFiles(outboxRoot, "*", SearchOption.AllDirectories))
            {
                // The path relative to the outbox root is the same rel that StageToOutbox used,
                // which lets ClearPendingFlag find the row.
                string rel = Path.GetRelativePath(outboxRoot, file).Replace('\\', '/');
                try
                {
                    // The order is push, clear the flag, then delete the staged file, so a file
                    // leaves the outbox only after both succeed. The first failure ends the whole
                    // drain, leaving the rest for a later call.
                    await PushToShareAsync(file, rel);
                    await ClearPendingFlag(rel);
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    MessageBox2.GetService().Debug($"FileMgr drain failed for {rel}: {ex.Message}");
                    return;
                }
            }
        }

        /// <summary>
        /// Only sets the deleted flag and rewrites the row; the share and cache files stay. An
        /// unknown id is a no-op.
        /// </summary>
        public static async Task SoftDelete(long fileId)
        {
            FileMeta? meta = await LoadMeta(fileId);
            if (meta == null) return;
            meta.deleted = true;
            await UpdateFileRow(fileId, meta);
        }

        /// <summary>
        /// Returns null for a missing row, blank JSON or JSON that fails to parse.
        /// </summary>
        private static async Task<FileMeta?> LoadMeta(long id)
        {
            string json = await PelbeVanDb.MySQLStringAsync(
                "SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode`=@m AND `id`=@id LIMIT 1",
                new Dictionary<string, object?> { ["@m"] = ModeFile, ["@id"] = id }, string.Empty);
            if (string.IsNullOrWhiteSpace(json)) return null;
            try { return JsonConvert.DeserializeObject<FileMeta>(json); }
            catch { return null; }
        }

        /// <summary>
        /// Matches on the serialized text, so the patterns rely on compact output such as "sha":"…"
        /// and "deleted":true with no spaces. Returns 0 when nothing matches.
        /// </summary>
        private static async Task<long> GetIdBySha(string sha)
        {
            string s = await PelbeVanDb.MySQLStringAsync(
                "SELECT `id` FROM `pelbevan_pref` WHERE `mode`=@m AND `moredetails` LIKE @like " +
                "AND `moredetails` NOT LIKE '%\"deleted\":true%' LIMIT 1",
                new Dictionary<string, object?>
                {
                    ["@m"] = ModeFile,
                    ["@like"] = "%\"sha\":\"" + sha + "\"%"
                }, string.Empty);
            return long.TryParse(s, out long res) ? res : 0;
        }

        private static async Task<long> InsertFileRow(FileMeta meta)
        {
            string json = JsonConvert.SerializeObject(meta);
            // The id comes from the LAST_INSERT_ID() select sent in the same command.
            string idStr = await PelbeVanDb.MySQLStringAsync(
                "INSERT INTO `pelbevan_pref` (`mode`,`moredetails`) VALUES (@m,@j); SELECT LAST_INSERT_ID();",
                new Dictionary<string, object?> { ["@m"] = ModeFile, ["@j"] = json }, string.Empty);
            return long.TryParse(idStr, out long v) ? v : 0;
        }

        /// <summary>
        /// Replaces the whole JSON body with the given meta, so callers must load the row first, as
        /// SoftDelete does.
        /// </summary>
        private static Task UpdateFileRow(long id, FileMeta meta)
        {
            string json = JsonConvert.SerializeObject(meta);
            return PelbeVanDb.MySQLWorkAsync(
                "UPDATE `pelbevan_pref` SET `moredetails`=@j WHERE `mode`=@m AND `id`=@id",
                new Dictionary<string, object?> { ["@m"] = ModeFile, ["@id"] = id, ["@j"] = json }, string.Empty, string.Empty);
        }

        private static Task LinkRef(long fileId, string category, string? refId)
        {
            // Example body: {"fileId":5,"category":"docs","refId":""}. The NOT EXISTS guard below
            // compares this exact text, so adding the same content again with the same category
            // and refId does not add a second row.
            var stamp = new { fileId, category, refId = refId ?? "" };
            string json = JsonConvert.SerializeObject(stamp);
            return PelbeVanDb.MySQLWorkAsync(
                "INSERT INTO `pelbevan_pref` (`mode`,`moredetails`) " +
                "SELECT @m,@j FROM DUAL " +
                "WHERE NOT EXISTS (" +
                "  SELECT 1 FROM `pelbevan_pref` WHERE `mode`=@m AND `moredetails`=@j" +
                ")",
                new Dictionary<string, object?> { ["@m"] = ModeFileRef, ["@j"] = json }, string.Empty, string.Empty);
        }

        private static Task ClearPendingFlag(string rel)
        {
            // Matches rows by rel, so every file row with that relative path has its pending flag
            // cleared.
            return PelbeVanDb.MySQLWorkAsync(
                "UPDATE `pelbevan_pref` SET `moredetails`=JSON_SET(`moredetails`,'$.pending',false) " +
                "WHERE `mode`=@m AND JSON_UNQUOTE(JSON_EXTRACT(`moredetails`,'$.rel'))=@r",
                new Dictionary<string, object?> { ["@m"] = ModeFile, ["@r"] = rel }, string.Empty, string.Empty);
        }

        private static async Task PushToShareAsync(string localPath, string rel)
        {
            string dest = Path.Combine(ShareRoot, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // Names are derived from the content hash, so an existing destination is treated as
            // already uploaded.
            if (File.Exists(dest))
                return;
            // Copying to a .tmp name and then moving it means the final name appears only after a
            // full copy. If the move fails because another writer created dest in the meantime,
            // the temp file is removed and the push counts as done; other IO errors propagate to
            // the caller.
            string tmp = dest + ".tmp";
            await CopyAsync(localPath, tmp);
            try { File.Move(tmp, dest); }
            catch (IOException) when (File.Exists(dest))
            {
                try { File.Delete(tmp); } catch { }
                return;
            }
        }

        private static void StageToOutbox(string localPath, string rel)
        {
            // Mirrors rel under the outbox folder so DrainOutbox can recover it from the path.
            string dest = Path.Combine(LocalCacheDir, OutboxSubdir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            if (!string.Equals(Path.GetFullPath(localPath), Path.GetFullPath(dest),
                               StringComparison.OrdinalIgnoreCase))
                File.Copy(localPath, dest, overwrite: true);
        }

        private static async Task CopyAsync(string src, string dst)
        {
            using var s = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
            // FileMode.Create truncates any existing destination, so a partial earlier copy is
            // overwritten.
            using var d = new FileStream(dst, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
            await s.CopyToAsync(d);
        }

        private static async Task<string> Sha256FileAsync(string path)
        {
            using var sha = SHA256.Create();
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
            byte[] h = await sha.ComputeHashAsync(fs);
            // 32 hash bytes become 64 lower-case hex characters, the form stored in meta.sha and
            // used in paths.
            return Convert.ToHexString(h).ToLowerInvariant();
        }

        public static void TrimLocalCache()
        {
            try
            {
                // Example: a limit of 500 MB gives 524,288,000 bytes. Zero or a negative limit
                // turns trimming off.
                long limit = SettingsModel._PelbevanSet.FileServerCacheLimitMB * 1024L * 1024L;
                if (limit <= 0 || !Directory.Exists(LocalCacheDir)) return;

                // Any path containing "_outbox" (ignoring case) is excluded, so staged uploads are
                // never evicted. Files are sorted oldest access first.
                var files = new DirectoryInfo(LocalCacheDir)
                    .EnumerateFiles("*", SearchOption.AllDirectories)
                    .Where(f => !f.FullName.Contains(OutboxSubdir, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f.LastAccessTimeUtc)
                    .ToList();
                long total = files.Sum(f => f.Length);
                foreach (FileInfo f in files)
                {
                    if (total <= limit) break;
                    // A file that cannot be deleted is skipped without reducing the total, and the
                    // loop moves on to the next one. Evicted files are fetched again by
                    // GetLocalPath when needed.
                    try
                    {
                        long len = f.Length;
                        f.Delete();
                        total -= len;
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug($"TrimLocalCache failed: {ex.Message}");
            }
        }
    }
}
