/*
 * Turns the clipboard into a serializable payload and back. Capture reads the text and the file
 * drop list, inlining each file as Base64 within size limits. Apply writes the files into a fresh
 * temp folder and puts them on the clipboard as a drop list; otherwise it sets the text or clears
 * the clipboard. Describe returns the same summary string as Apply without touching the clipboard.
 * The WPF Clipboard calls need an STA thread.
 */
using System.Collections.Specialized;
using System.Windows;
using System.IO;

namespace BelvaTix.DesktopClient;

internal static class ClipboardBridge
{
    /// <summary>
    /// 25 MiB per file and 80 MiB in total (83,886,080 bytes); the 80L literal keeps the total
    /// arithmetic in long.
    /// </summary>
    private const long MaxFileBytes = 25 * 1024 * 1024;
    private const long MaxTotalBytes = 80L * 1024 * 1024;

    public static ClipboardPayload Capture()
    {
        var files = new List<ClipboardFilePayload>();
        if ( Clipboard.ContainsFileDropList() )
        {
            long totalBytes = 0;
            foreach ( var item in Clipboard.GetFileDropList().Cast<string>() )
            {
                // Drop-list entries that are not existing files, such as folders, are skipped
                // silently.
                if ( !File.Exists( item ) )
                {
                    continue;
                }

                var info = new FileInfo( item );
                // An oversized file aborts the whole capture; no partial payload is returned. With
                // four 24 MiB files, the running total goes 24, 48, 72, then 96 MiB and throws on
                // the fourth.
                if ( info.Length > MaxFileBytes )
                {
                    throw new InvalidOperationException( $"Файл слишком большой для передачи: {info.Name}" );
                }
                totalBytes += info.Length;
                if ( totalBytes > MaxTotalBytes )
                {
                    throw new InvalidOperationException( "Суммарный размер файлов в буфере обмена слишком большой." );
                }
                // Each file is read fully into memory, and its Base64 text is about a third
                // larger.
                files.Add( new ClipboardFilePayload( info.Name, Convert.ToBase64String( File.ReadAllBytes( info.FullName ) ) ) );
            }
        }
        // No files yields null rather than an empty list, and text can travel alongside files.
        return new ClipboardPayload( Clipboard.ContainsText() ? Clipboard.GetText() : null, files.Count > 0 ? files : null );
    }

    public static string Apply( ClipboardPayload payload )
    {
        // Files take precedence: when any are present, the payload's text is neither applied nor
        // described.
        if ( payload.Files is { Count: > 0 } )
        {
            // The folder name has one-second resolution, so two applies in the same second share a
            // folder, which is why GetUniquePath is needed.
            var folder = Path.Combine( Path.GetTempPath(), "BelvaTix", "ClipboardFiles", DateTime.Now.ToString( "yyyyMMdd-HHmmss" ) );
            Directory.CreateDirectory( folder );
            var files = new StringCollection();
            foreach ( var item in payload.Files )
            {
                // Keeping only the file-name part stops an incoming name from writing outside the
                // folder; a blank name gets a GUID.
                var name = Path.GetFileName( item.Name );
                if ( string.IsNullOrWhiteSpace( name ) )
                {
                    name = $"file-{Guid.NewGuid():N}";
                }
                var path = GetUniquePath( Path.Combine( folder, name ) );
                // Invalid Base64 throws here, leaving earlier files on disk and the clipboard
                // unchanged.
                File.WriteAllBytes( path, Convert.FromBase64String( item.ContentBase64 ) );
                files.Add( path );
            }
            Clipboard.SetFileDropList( files );
            return $"файлов: {files.Count}";
        }

        if ( payload.Text is not null )
        {
            Clipboard.SetText( payload.Text );
            return $"текст, {payload.Text.Length} символов";
        }

        Clipboard.Clear();
        return "пустой буфер";
    }

    public static string Describe( ClipboardPayload payload )
    {
        if ( payload.Files is { Count: > 0 } )
        {
            return $"файлов: {payload.Files.Count}";
        }
        return payload.Text is null ? "пустой буфер" : $"текст, {payload.Text.Length} символов";
    }

    /// <summary>
    /// Appends " (n)" before the extension. If "report.txt" exists, this tries "report (1).txt",
    /// then "report (2).txt", until a free name is found.
    /// </summary>
    private static string GetUniquePath( string path )
    {
        if ( !File.Exists( path ) )
        {
            return path;
        }
        var directory = Path.GetDirectoryName( path )!;
        var name = Path.GetFileNameWithoutExtension( path );
        var extension = Path.GetExtension( path );
        var number = 1;
        while ( true )
        {
            var candidate = Path.Combine( directory, $"{name} ({number}){extension}" );
            if ( !File.Exists( candidate ) ) return candidate;
            number++;
        }
    }
}

public sealed record ClipboardPayload( string? Text, IReadOnlyList<ClipboardFilePayload>? Files );
public sealed record ClipboardFilePayload( string Name, string ContentBase64 );
