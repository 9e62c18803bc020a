/*
 * Keeps user-imported pet pictures as PNG files in one directory, each named by a GUID and a
 * cleaned display name, and lists, imports, loads and deletes them. Every path goes through IsId,
 * which accepts only stems that CleanName would leave unchanged, so names read back from disk have
 * the form Import wrote. Import and TryLoad share Decode, which checks size, signature and pixel
 * count before decoding, downscales, applies JPEG orientation and returns a frozen BGRA bitmap.
 * Failures surface as AppearanceError keys, and CodecError decides which library exceptions count
 * as damaged image data.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MiriTro {
  // A representable image failure, identified by a key so that it can be localised.
  internal sealed class AppearanceError : Exception {
    internal readonly string Key;
    internal AppearanceError(string key) { Key = key; }
  }

  // One appearance file in the catalogue directory. Id is the file stem; Name is for display only.
  internal sealed class AppearanceEntry {
    internal readonly string Id;
    public string Name { get; private set; }

    internal AppearanceEntry(string id, string name) {
      Id = id;
      Name = name;
    }
  }

  // A pet appearance is an ordinary PNG.
  // Files are named {32 hexadecimal lowercase letters of GUID}-{up to 64-character display name}.
  // The stem can only relay a display name; neither the name nor an original filename is a file path.
  // It imports the chosen image (PNG or JPEG) into our own PNG, not touching or moving
  // the user's original. A picture over 40 MP is refused without decoding, and the right angle shot by phones is corrected while decoding.
  internal sealed class AppearanceCatalog {
    /// <summary>
    /// NameOffset is 32 GUID digits plus the hyphen, so the display name begins at index 33.
    /// </summary>
    const int MaxImageEdge = 1024, MaxFileBytes = 25 * 1024 * 1024, NameOffset = 33, MaxName = 64;
    const long MaxPixels = 40000000;
    readonly string directory;
    internal AppearanceCatalog(string directory) { this.directory = directory; }
    internal static bool IsId(string id) {
      // The length must fall between 34 and 97: at least one name character and at most 64.
      if (string.IsNullOrEmpty(id) || id.Length <= NameOffset || id.Length > NameOffset + MaxName || id[32] != '-') return false;
      Guid guid;
      if (!Guid.TryParseExact(id.Substring(0, 32), "N", out guid)) return false;
      string name = id.Substring(NameOffset);
      // Requiring the name to equal its cleaned form rejects invalid filename characters, leading
      // or trailing dots or spaces, and names over 64 characters; a stem ending in "-Cat " fails.
      return !string.IsNullOrWhiteSpace(name) && name == CleanName(name);
    }
    internal static bool IsSelectable(string id) { return IsId(id) || BuiltInAppearances.Contains(id); }
    internal static string DisplayName(string id) { return IsId(id) ? id.Substring(NameOffset) : BuiltInAppearances.Name(id); }
    static string CleanName(string name) {
      char[] invalid = Path.GetInvalidFileNameChars();
      char[] chars = name.ToCharArray();
      // Each control or invalid filename character becomes '_', so "a:b" becomes "a_b".
      for (int index = 0; index < chars.Length; ++index) if (char.IsControl(chars[index]) || Array.IndexOf(invalid, chars[index]) >= 0) chars[index] = '_';
      int start = 0, end = chars.Length;
      while (start < end && NamePadding(chars[start])) ++start;
      // After trimming leading dots and whitespace, the name is cut to 64 characters, stepping
      // back one if the cut would split a surrogate pair, and the end is trimmed again: " .Kitty..
      // " becomes "Kitty", and the result can be empty.
      if (end - start > MaxName) {
        end = start + MaxName;
        if (char.IsHighSurrogate(chars[end - 1])) --end;
      }
      while (end > start && NamePadding(chars[end - 1])) --end;
      return new string(chars, start, end - start);
    }
    static bool NamePadding(char c) { return c == '.' || char.IsWhiteSpace(c); }

    // All available appearances, by name; good PNG names whose length is within 64 characters, excluding the GUID and separator.
    // The limit is synchronised with CleanName's cut; an unrecognised .png file (including an overlong candidate) is simply not listed without affecting others.
    internal IList<AppearanceEntry> Entries() {
      List<AppearanceEntry> result = new List<AppearanceEntry>();
      // A missing directory yields an empty list, while access or I/O failures become
      // CatalogError.
      try {
        foreach (string file in Directory.GetFiles(directory, "*.png")) {
          // Rechecks the extension exactly, ignoring case, so only files ending in .png are taken.
          if (!string.Equals(Path.GetExtension(file), ".png", StringComparison.OrdinalIgnoreCase)) continue;
          string id = Path.GetFileNameWithoutExtension(file);
          if (IsId(id)) result.Add(new AppearanceEntry(id, id.Substring(NameOffset)));
        }
      } catch (DirectoryNotFoundException) {
      } catch (UnauthorizedAccessException) {
        throw new AppearanceError("CatalogError");
      } catch (IOException) {
        throw new AppearanceError("CatalogError");
      }
      // Sorts by name in the current culture ignoring case, then by ordinal Id, so equal names
      // still keep a fixed order.
      result.Sort((a, b) => {
        int order = StringComparer.CurrentCultureIgnoreCase.Compare(a.Name, b.Name);
        return order == 0 ? StringComparer.Ordinal.Compare(a.Id, b.Id) : order;
      });
      return result;
    }

    // Returns the imported appearance. Any non-PNG/JPEG image (including a broken PNG/JPEG) throws AppearanceError("BadImage"), so the window can localise it.
    internal AppearanceEntry Import(string original) {
      BitmapSource result;
      try { result = Decode(original, true); }
      // Broken image data (NotSupportedException, ArgumentException, InvalidOperationException) corresponds to BadImage
      catch (FileFormatException) { throw new AppearanceError("BadImage"); }
      catch (IOException) { throw new AppearanceError("ReadError"); }
      catch (UnauthorizedAccessException) { throw new AppearanceError("ReadError"); }
      catch (Exception ex) {
        // Only codec-type exceptions map to BadImage; anything else propagates unchanged.
        if (!CodecError(ex)) throw;
        throw new AppearanceError("BadImage");
      }
      // The display name comes from the source file's stem; if cleaning leaves nothing, the
      // localised Unnamed text is used.
      string name = CleanName(Path.GetFileNameWithoutExtension(original)); if (name.Length == 0) name = AppearanceText.Get("Unnamed");
      // A fresh GUID makes the id unique, and the PNG is written to a .tmp file beside the
      // destination and then renamed, so a partial file never sits under a listed name.
      string id = Guid.NewGuid().ToString("N") + "-" + name, dest = Path.Combine(directory, id + ".png"), temp = dest + ".tmp";
      bool saved = false;
      try {
        Directory.CreateDirectory(directory);
        // CreateNew fails if the temp file already exists; saved stays true from here until the
        // move succeeds, and finally deletes the temp file whenever it is still true.
        using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
          saved = true;
          // Strip the (now possibly inaccurate) orientation, since our own output is already correct.
          new PngBitmapEncoder { Frames = { BitmapFrame.Create(result) } }.Save(stream);
        }
        File.Move(temp, dest);
        saved = false;
      } catch (IOException) {
        throw new AppearanceError("CopyError");
      } catch (UnauthorizedAccessException) {
        throw new AppearanceError("CopyError");
      } catch (Exception ex) {
        if (!CodecError(ex)) throw;
        throw new AppearanceError("CopyError");
      } finally {
        if (saved) try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
      }
      return new AppearanceEntry(id, name);
    }

    // A file that cannot be read yields null, so a missed appearance never prevents the pet appearing.
    // Inaccessible paths and broken media (known codec exceptions) are normal file handling conditions, and must not crash the pet.
    internal BitmapSource TryLoad(string id) {
      // Built-in ids are served before the IsId check; any other non-catalog id returns null
      // without touching the disk.
      if (BuiltInAppearances.Contains(id)) return BuiltInAppearances.Load(id);
      if (!IsId(id)) return null;
      try { return Decode(Path.Combine(directory, id + ".png"), false); }
      catch (AppearanceError) { return null; }
      catch (IOException) { return null; }
      catch (UnauthorizedAccessException) { return null; }
      catch (Exception ex) {
        if (!CodecError(ex)) throw;
        return null;
      }
    }

    // Built-in appearances are protected. The active id is compared case-insensitively in one way.
    internal static string DeleteBlockReason(string id, string activeId) {
      if (!IsId(id)) return "DeleteBuiltIn";
      // null means the delete may go ahead; any id that fails IsId, built-in or not, is refused as
      // DeleteBuiltIn.
      return string.Equals(id, activeId, StringComparison.OrdinalIgnoreCase) ? "DeleteActive" : null;
    }

    // A stale catalog may delete an already-missing file; exact catalog ids cannot traverse paths.
    internal void Delete(string id, string activeId) {
      string deny = DeleteBlockReason(id, activeId);
      if (deny != null) throw new AppearanceError(deny);
      try {
        // Refuses when the catalogue directory itself is a reparse point, such as a junction or
        // symbolic link.
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new AppearanceError("DeleteError");
        File.Delete(Path.Combine(directory, id + ".png"));
      } catch (DirectoryNotFoundException) {
        // Already absent; the catalog deletion is idempotent.
      } catch (FileNotFoundException) {
        // A stale entry has no file to remove.
      } catch (IOException) {
        throw new AppearanceError("DeleteError");
      } catch (UnauthorizedAccessException) {
        throw new AppearanceError("DeleteError");
      }
    }

    /// <summary>
    /// Lists the exception types the imaging codecs raise for unreadable data; callers rethrow
    /// anything else.
    /// </summary>
    static bool CodecError(Exception ex) { return ex is FileFormatException || ex is NotSupportedException || ex is ArgumentException || ex is InvalidOperationException || ex is COMException; }

    static BitmapSource Decode(string path, bool import) {
      using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
        // The 25 MiB cap is checked from the stream length, before any reading.
        if (stream.Length > MaxFileBytes) throw new AppearanceError("FileTooLarge");
        byte[] head = new byte[8];
        if (stream.Read(head, 0, 8) != 8) throw new AppearanceError("BadImage");
        // BitmapSource alone would read any format. Local files only accept the two
        // magic headers (PNG for internal storage; JPEG for import only).
        bool png = head[0] == 137 && head[1] == 80 && head[2] == 78 && head[3] == 71 && head[4] == 13 && head[5] == 10 && head[6] == 26 && head[7] == 10, jpg = import && head[0] == 255 && head[1] == 216 && head[2] == 255;
        if (!png && !jpg) throw new AppearanceError("BadImage");
        stream.Position = 0;
        // DelayCreation lets the decoder report frame size and metadata without decoding pixels.
        const BitmapCreateOptions options = BitmapCreateOptions.DelayCreation | BitmapCreateOptions.IgnoreColorProfile;
        BitmapDecoder decoder = png ? (BitmapDecoder)new PngBitmapDecoder(stream, options, BitmapCacheOption.None) : new JpegBitmapDecoder(stream, options, BitmapCacheOption.None);
        if (decoder.Frames.Count == 0) throw new AppearanceError("BadImage");   // Clearly unsupported or damaged file.
        BitmapFrame frame = decoder.Frames[0];
        int width = frame.PixelWidth, height = frame.PixelHeight;
        // An 8000 × 6000 picture is 48 million pixels and is refused; 7000 × 5000 is 35 million
        // and passes.
        if (width < 1 || height < 1 || (long)width * height > MaxPixels || width > 16384 || height > 16384) throw new AppearanceError("TooManyPixels");  // Refuse before decoding any pixels.
        Matrix orientation = jpg ? Orientation(frame) : Matrix.Identity;
        stream.Position = 0;
        BitmapImage image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes everything during EndInit, so the image no longer needs the stream that
        // the using block closes.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        image.StreamSource = stream;
        // Setting only the longer edge keeps the aspect ratio, so a 4000 × 3000 picture decodes at
        // 1024 × 768.
        if (Math.Max(width, height) > MaxImageEdge) { if (width >= height) image.DecodePixelWidth = MaxImageEdge; else image.DecodePixelHeight = MaxImageEdge; }
        image.EndInit();
        // Orientation is applied after downscaling, so a quarter turn only swaps width and height,
        // and neither exceeds 1024.
        BitmapSource corrected = orientation.IsIdentity ? image : new TransformedBitmap(image, new MatrixTransform(orientation));
        // Normalising palettised/greyscale PNGs to BGRA gives one pixel layout for every image.
        FormatConvertedBitmap bgra = new FormatConvertedBitmap(corrected, PixelFormats.Bgra32, null, 0);
        int stride = bgra.PixelWidth * 4;
        byte[] pixels = new byte[stride * bgra.PixelHeight];
        bgra.CopyPixels(pixels, stride, 0);
        // Copying the pixels into a new 96 DPI bitmap detaches the result from the decoder and
        // stream; freezing makes it read-only and usable from other threads.
        BitmapSource result = BitmapSource.Create(bgra.PixelWidth, bgra.PixelHeight, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
        result.Freeze();
        return result;
      }
    }

    // JPEG supports only these eight right-angle orientations; any absent or invalid value means unchanged.
    static Matrix Orientation(BitmapFrame frame) {
      try {
        BitmapMetadata metadata = frame.Metadata as BitmapMetadata;
        object value = metadata == null ? null : metadata.GetQuery("/app1/ifd/{ushort=274}");
        // Anything other than a ushort counts as 0. Values 2 to 8 map to mirror or quarter-turn
        // matrices, and every other value keeps the image as it is.
        int orientation = value is ushort ? (ushort)value : 0;
        switch (orientation) {
          case 2: return new Matrix(-1, 0, 0, 1, 0, 0);
          case 3: return new Matrix(-1, 0, 0, -1, 0, 0);
          case 4: return new Matrix(1, 0, 0, -1, 0, 0);
          case 5: return new Matrix(0, 1, 1, 0, 0, 0);
          case 6: return new Matrix(0, 1, -1, 0, 0, 0);
          case 7: return new Matrix(0, -1, -1, 0, 0, 0);
          case 8: return new Matrix(0, -1, 1, 0, 0, 0);
          default: return Matrix.Identity;
        }
      } catch (Exception ex) {
        // Files can carry no metadata or unexpected metadata.
        if (!CodecError(ex)) throw;
        return Matrix.Identity;   // Valid JPG might lack EXIF.
      }
    }
  }
}
