using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SkiaSharp;

namespace ZendeRix.Helper
{
    //  Item photos. An item's photo lives at %LocalAppData%\PelbeVan\pics\<file>,
    //  named by the items.moredetails->'$.img.Fname' value.
    //
    //    stored photo    the file behind it, by EXACT name, served through the
    //                    item's /image route.
    //
    //    no stored photo the fallback: the first http(s) URL in the item's own
    //                    URL JSON list.
    //
    //    a thumbnail is generated once and cached by path + timestamp.
    //
    //  A photo uploaded from the phone is resized and saved into the same
    //  folder; its file name is returned to the caller.
    public static class PwaItemImages
    {
        const int ThumbEdge = 480;
        const int MaxCached = 600;

        //  Stored images are resized to this many pixels on their longest edge
        //  for the phone upload path. Separate from the thumbnail.
        const int StoredEdge = 1280;

        /// <summary>
        /// The keys are file paths, so they are compared without regard to case.
        /// </summary>
        static readonly ConcurrentDictionary<string, byte[]> _thumbs = new(StringComparer.OrdinalIgnoreCase);

        static string PicsFolder =>
            Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ), "PelbeVan", "pics" );


        /// <summary>The exact file in the pics folder, or null.</summary>
        static string LocalFile( string Fname )
        {
            if ( string.IsNullOrWhiteSpace( Fname ) ) return null;
            string Name = Path.GetFileName( Fname.Trim() );  //  GetFileName, so ..\ cannot escape the folder
            // A name ending in a separator gives an empty file name, which would otherwise point
            // at the folder itself.
            if ( Name.Length == 0 ) return null;
            string filePath = Path.Combine( PicsFolder, Name );
            return File.Exists( filePath ) ? filePath : null;
        }

        /// <summary>
        ///  Where the browser should point for an item's photo. A stored photo is
        ///  served by this node's own /image route, and a photo with no file here
        ///  falls back to the first http(s) link in the item's URL JSON list.
        /// </summary>
        public static string UrlFor( string uid, string fname, string urlJson )
        {
            //  the file's timestamp goes into the URL so a replaced photo is fetched anew
            try
            {
                string LocalFile = PwaItemImages.LocalFile( fname );
                if ( LocalFile != null )
                {
                    long Stamp = File.GetLastWriteTimeUtc( LocalFile ).Ticks;
                    return $"/v1/items/{Uri.EscapeDataString(uid)}/image?v={Stamp}";
                }
            }
            catch { }
            // The URL fallback is also reached when the file lookup throws.
            try
            {
                // Only a JSON array is read. Malformed JSON or any other shape gives null.
                if ( !string.IsNullOrWhiteSpace( urlJson ) && JToken.Parse( urlJson ) is JArray Urls )
                    foreach ( JToken T in Urls )
                    {
                        string U = T?.ToString().Trim() ?? "";
                        if ( U.StartsWith( "http://", StringComparison.OrdinalIgnoreCase )
                          || U.StartsWith( "https://", StringComparison.OrdinalIgnoreCase ) )
                            return U;
                    }
            }
            catch { }
            return null;
        }


        /// <summary>The item's photo as a <see cref="ThumbEdge"/>-pixel JPEG, or null if it has none.</summary>
        public static async Task<byte[]> ThumbnailAsync( string uid )
        {
            // A missing item, invalid moredetails JSON or a missing img.Fname all give an empty
            // name, which LocalFile turns into null.
            string Fname = await PwaApiServer.ScalarAsync( "SELECT COALESCE(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.img.Fname' END,'') FROM `items` WHERE `UID`='" + PwaApiServer.Es( uid ) + "' LIMIT 1;");
            string filePath = LocalFile( Fname );
            if ( filePath == null ) return null;

            // The timestamp in the key means a replaced file misses the cache and gets a fresh
            // thumbnail. The old entry stays until the next clear.
            string Key = filePath + "|" + File.GetLastWriteTimeUtc( filePath ).Ticks;
            if ( _thumbs.TryGetValue(Key, out byte[] Cached) ) return Cached;

            // An undecodable file throws out of this call, and nothing is cached for it.
            byte[] Jpeg = await Task.Run( () => MakeThumbnail( filePath ) );
            if ( _thumbs.Count >= MaxCached ) _thumbs.Clear();   //  crude, and cheap to afford at this size
            _thumbs[Key] = Jpeg;
            return Jpeg;
        }

        /// <summary>
        ///  A photo the phone uploaded, resized to at most <see cref="StoredEdge"/> pixels
        ///  and saved as a JPEG in the pics folder. Returns the saved file's name.
        /// </summary>
        public static string SaveUploadedPhoto( byte[] Bytes )
        {
            SKBitmap Original;
            // A null result and an exception from Decode both end in the same
            // InvalidDataException.
            try { Original = SKBitmap.Decode( Bytes ); }
            catch ( Exception ) { Original = null; }
            using SKBitmap Image = Original ?? throw new InvalidDataException( "That file is not a picture." );

            // 4000x3000 gives 1280/4000 = 0.32, so it is stored as 1280x960. Smaller uploads keep
            // their size.
            float Scale = Math.Min( 1f, ( float ) StoredEdge / Math.Max( Image.Width, Image.Height ) );
            int Width = Math.Max( 1, (int) Math.Round( Image.Width * Scale ) );
            int Height = Math.Max( 1, (int) Math.Round( Image.Height * Scale ) );

            using SKSurface Surface = SKSurface.Create( new SKImageInfo( Width, Height, SKColorType.Rgba8888, SKAlphaType.Premul ) );
            Surface.Canvas.Clear( SKColors.White );  //  a transparent corner would go dark in the JPEG
            using ( SKImage Source = SKImage.FromBitmap( Image ) )
                Surface.Canvas.DrawImage( Source, new SKRect( 0, 0, Width, Height ), new SKSamplingOptions( SKCubicResampler.Mitchell ) );

            using SKImage Snapshot = Surface.Snapshot();
            using SKData Encoded = Snapshot.Encode( SKEncodedImageFormat.Jpeg, 85 );
            Directory.CreateDirectory( PicsFolder );
            // The name is built here and never taken from the upload, so it always lands in
            // PicsFolder with a name that LocalFile accepts unchanged.
            string Fname = $"{ZendeRix.cs.PelbeVanHelper1.TimeToEpoch( DateTime.Now )}_{ZendeRix.cs.ZendeRixHelper.RandomString( 10, false, true )}.jpg";
            File.WriteAllBytes( Path.Combine( PicsFolder, Fname ), Encoded.ToArray() );
            return Fname;
        }

        static byte[] MakeThumbnail( string filePath )
        {
            using SKBitmap Original = SKBitmap.Decode( filePath ) ?? throw new InvalidDataException( "not an image: " + filePath );

            // Scale never exceeds 1, so small photos are not enlarged. For example, 4000x3000
            // gives 480/4000 = 0.12, so the thumbnail is 480x360.
            float Scale = Math.Min( 1f, ( float ) ThumbEdge / Math.Max( Original.Width, Original.Height ) );
            // Max(1, …) keeps a very thin image from rounding to zero: 10000x5 scales to 480x0.24,
            // which becomes 480x1.
            int Width = Math.Max( 1, ( int ) Math.Round( Original.Width * Scale ) );
            int Height = Math.Max( 1, ( int ) Math.Round( Original.Height * Scale ) );

            using SKSurface Surface = SKSurface.Create( new SKImageInfo( Width, Height, SKColorType.Rgba8888, SKAlphaType.Premul ) );
            SKCanvas Canvas = Surface.Canvas;
            Canvas.Clear( SKColors.White );  //  a transparent corner would go dark in the JPEG

            using ( SKImage Source = SKImage.FromBitmap( Original ) )
                Canvas.DrawImage( Source, new SKRect( 0, 0, Width, Height ), new SKSamplingOptions( SKCubicResampler.Mitchell ) );

            using SKImage Snapshot = Surface.Snapshot();
            using SKData Encoded = Snapshot.Encode( SKEncodedImageFormat.Jpeg, 82 );
            return Encoded.ToArray();
        }

    }
}
