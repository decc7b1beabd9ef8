namespace ZendeRix.cs
{
    /// <summary>
    /// Job-card photos shared between the PCs of a shop through the LAN file server
    /// (LanFileServer, Kind.JobcardPhotos). Nothing happens while the file server is off.
    /// </summary>
    public static class JobcardPhotoSync
    {
        /// <summary>The photo's file name: the last part of a stored path or entry ("" for none).</summary>
        public static string NameOf(string pathOrEntry)
        {
            var s = (pathOrEntry ?? "").Trim();
            int cut = s.LastIndexOfAny(new[] { '/', '\\' });
            return cut >= 0 ? s.Substring(cut + 1) : s;
        }

        /// <summary>
        /// Brings a photo that is not on this PC yet from the file server, found by its id (the file
        /// name without extension). The local path, or null when it is nowhere.
        /// </summary>
        public static Task<string?> FetchByStemAsync(string id)
            => LanFileServer.PullByStemAsync(LanFileServer.Kind.JobcardPhotos, id ?? "");

        /// <summary>Shares a newly stored photo with the other PCs; callers do not wait for it.</summary>
        public static Task UploadAsync(string path)
            => string.IsNullOrWhiteSpace(path) ? Task.CompletedTask : LanFileServer.PushAsync(LanFileServer.Kind.JobcardPhotos, path);
    }
}
