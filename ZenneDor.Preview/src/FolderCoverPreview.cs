/*
 * Scans a folder tree breadth-first to pick one cover file and the folder's two most frequent file
 * categories, then renders a PNG cover. The cover is either a page bitmap or up to two category
 * icons, drawn into a rounded area of a frame image. Inspect returns a FolderCoverContents whose
 * category text is newline-joined labels. Compose accepts either page bytes or, when they are
 * null, that same category text. IsVisual judges whether page bytes show enough content.
 * EditorCropGeometry stands apart: Handles gives eight points and Resize moves the edges that
 * those same indices name.
 */
namespace ZenneDor.Preview;
public static class EditorCropGeometry
{
 /// <summary>
 /// Indices run clockwise from the top-left corner (0), through top-middle (1) and right-middle
 /// (3), to left-middle (7); Resize depends on this numbering.
 /// </summary>
 public static SkiaSharp.SKPoint[] Handles(SkiaSharp.SKRect r)=>[new(r.Left,r.Top),new(r.MidX,r.Top),new(r.Right,r.Top),new(r.Right,r.MidY),new(r.Right,r.Bottom),new(r.MidX,r.Bottom),new(r.Left,r.Bottom),new(r.Left,r.MidY)];
 /// <summary>
 /// Corner handles move two edges and middle handles move one; any other index returns the area
 /// unchanged. Each moved edge stays inside bounds and at least 2 units from the opposite edge. For
 /// example, with Left 10 and Right 50, dragging handle 7 to X=60 gives Left=48. Because SKRect is
 /// a struct, the caller's rectangle is not modified.
 /// </summary>
 public static SkiaSharp.SKRect Resize(SkiaSharp.SKRect area,int handle,SkiaSharp.SKPoint point,SkiaSharp.SKRect bounds)
 {
  if(handle is 0 or 6 or 7) area.Left=System.Math.Clamp(point.X,bounds.Left,area.Right-2);
  if(handle is 2 or 3 or 4) area.Right=System.Math.Clamp(point.X,area.Left+2,bounds.Right);
  if(handle is 0 or 1 or 2) area.Top=System.Math.Clamp(point.Y,bounds.Top,area.Bottom-2);
  if(handle is 4 or 5 or 6) area.Bottom=System.Math.Clamp(point.Y,area.Top+2,bounds.Bottom);
  return area;
 }
}
public sealed record FolderCoverContents(ZenneDor.Core.FileEntry? Cover,string Category);
public static class FolderCoverPreview
{
 static bool IsSourceFolder(string name)=>name.Equals("IN",StringComparison.OrdinalIgnoreCase)||name.Equals("INFO",StringComparison.OrdinalIgnoreCase);
 public static FolderCoverContents Inspect(string folder,System.Threading.CancellationToken ct=default,string? excludedDirectory=null)
 {
  var pending=new System.Collections.Generic.Queue<string>();pending.Enqueue(folder);
  ZenneDor.Core.FileEntry? latest=null;System.DateTime newest=System.DateTime.MinValue;
  var categories=new Dictionary<string,int>();var hasSubfolders=false;
  int scanned=0;var timer=System.Diagnostics.Stopwatch.StartNew();
  // Skipping reparse points means the walk never follows links into other trees.
  var options=new System.IO.EnumerationOptions{IgnoreInaccessible=true,AttributesToSkip=System.IO.FileAttributes.Hidden|System.IO.FileAttributes.System|System.IO.FileAttributes.ReparsePoint};
  try
  {
   // The excluded directory is compared as given, matching either exactly or as a parent. The
   // appended separator stops a sibling such as "cache2" from matching "cache".
   if(excludedDirectory!=null&&(System.IO.Path.GetFullPath(folder).Equals(excludedDirectory,StringComparison.OrdinalIgnoreCase)||System.IO.Path.GetFullPath(folder).StartsWith(System.IO.Path.TrimEndingDirectorySeparator(excludedDirectory)+System.IO.Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))) return new(null,"Служебные файлы");
   if(System.IO.File.GetAttributes(folder).HasFlag(System.IO.FileAttributes.ReparsePoint)) return new(null,"Ссылка на папку");
   // Any path segment named like a source folder, including ancestors of the root, gives a label
   // without scanning.
   if(System.IO.Path.GetFullPath(folder).Split([System.IO.Path.DirectorySeparatorChar,System.IO.Path.AltDirectorySeparatorChar]).Any(IsSourceFolder)) return new(null,"Исходные\nматериалы");
   // The queue holds directory paths, so the walk is breadth-first.
   while(pending.TryDequeue(out var directory))
   {
    ct.ThrowIfCancellationRequested();
    try
    {
     var sheets=new List<System.IO.FileInfo>();
     foreach(var item in new System.IO.DirectoryInfo(directory).EnumerateFileSystemInfos("*",options))
     {
      ct.ThrowIfCancellationRequested();
      // Both limits count across the whole walk. Exceeding either discards everything found so far
      // and returns only the undetermined label.
      if(++scanned>10000||timer.Elapsed>TimeSpan.FromSeconds(3)) return new(null,"Не определено");
      if(ZenneDor.Core.FileVisibility.ShouldHide(item,false)) continue;
      if(item is System.IO.DirectoryInfo d)
      {
       hasSubfolders=true;
       // A subfolder still sets hasSubfolders even when it is not queued.
       if(!IsSourceFolder(d.Name)&&!string.Equals(d.FullName,excludedDirectory,StringComparison.OrdinalIgnoreCase)) pending.Enqueue(d.FullName);
       continue;
      }
      if(item is not System.IO.FileInfo f||f.Name.StartsWith("~$",StringComparison.Ordinal))continue;
      // Every non-skipped file is counted here, whatever its size.
      var category=f.Extension.ToLowerInvariant() switch
      {
       ".pptx" or ".ppt" or ".odp"=>"Презентации",
       ".pdf" or ".doc" or ".docx" or ".odt"=>"Документы",
       ".txt" or ".md" or ".log" or ".rtf"=>"Текст",
       ".xls" or ".xlsx" or ".csv" or ".ods"=>"Таблицы",
       ".zip" or ".rar" or ".7z"=>"Архивы",
       ".obj" or ".fbx" or ".stl" or ".max" or ".blend" or ".dwg" or ".dxf"=>"3D / CAD",
       ".psd" or ".ai" or ".indd" or ".cdr" or ".eps" or ".svg"=>"Исходники",
       ".jpg" or ".jpeg" or ".png" or ".webp" or ".tif" or ".tiff" or ".heic"=>"Изображения",
       ".mp4" or ".mov" or ".avi" or ".mkv"=>"Видео",
       ".mp3" or ".wav" or ".aac" or ".flac" or ".ogg" or ".m4a" or ".wma"=>"Аудио",
       ".cs" or ".cpp" or ".c" or ".h" or ".py" or ".js" or ".ts" or ".tsx" or ".jsx" or ".html" or ".css" or ".xaml" or ".ps1" or ".bat" or ".sh" or ".sql"=>"Код",
       ".exe" or ".msi" or ".msix" or ".appx" or ".dll" or ".lnk"=>"Приложения",
       ".json" or ".xml" or ".yaml" or ".yml" or ".db" or ".sqlite" or ".sqlite3" or ".ini" or ".toml"=>"Данные",
       _=>"Другие файлы"
      };
      categories[category]=categories.GetValueOrDefault(category)+1;
      // This size filter applies only to cover candidates: empty or oversized files still count
      // toward categories.
      if(f.Length==0||f.Length>256L*1024*1024)continue;
      if(f.Extension.Equals(".pptx",StringComparison.OrdinalIgnoreCase)||f.Extension.Equals(".pdf",StringComparison.OrdinalIgnoreCase))Add(f,f.LastWriteTimeUtc);
      else if(f.Extension.Equals(".jpg",StringComparison.OrdinalIgnoreCase)||f.Extension.Equals(".jpeg",StringComparison.OrdinalIgnoreCase)||f.Extension.Equals(".png",StringComparison.OrdinalIgnoreCase))sheets.Add(f);
     }
     // All images in one directory form a single candidate: the second in natural order, or the
     // only one. It carries the newest write time among them. For 1.png, 2.png and 10.png, the
     // candidate is 2.png.
     if(sheets.Count>0){var ordered=OrderSheets(sheets);Add(ordered[System.Math.Min(1,ordered.Length-1)],sheets.Max(f=>f.LastWriteTimeUtc));}
    }catch(System.IO.IOException){if(directory==folder) return new(null,"Недоступно");}
    catch(UnauthorizedAccessException){if(directory==folder) return new(null,"Недоступно");}
   }
  }catch(System.IO.IOException){return new(null,"Недоступно");}
  catch(UnauthorizedAccessException){return new(null,"Недоступно");}
  // Categories are ordered by count, then by ordinal name, and the top two are joined with a
  // newline. With counts 5, 2 and 2, the result is the first category plus the ordinal-smaller of
  // the tied pair.
  return new(latest,categories.Count==0?hasSubfolders?"Вложенные папки":"Пустая папка":string.Join("\n",categories.OrderByDescending(c=>c.Value).ThenBy(c=>c.Key,StringComparer.Ordinal).Take(2).Select(c=>c.Key)));
  void Add(System.IO.FileInfo file,System.DateTime modified)
  {
   // A tie on time goes to the case-insensitively smaller full path, so the result does not depend
   // on enumeration order.
   if(latest is not null&&(modified<newest||(modified==newest&&StringComparer.OrdinalIgnoreCase.Compare(file.FullName,latest.FullName)>=0)))return;
   newest=modified;latest=new(){FullName=file.FullName,Name=file.Name,Extension=file.Extension,SizeBytes=file.Length,ModifiedUtc=file.LastWriteTimeUtc,CreatedUtc=file.CreationTimeUtc,IsFolder=false};
  }
 }
 /// <summary>
 /// Digit runs are padded to 20 digits so that "page2" sorts before "page10"; the raw name breaks
 /// any remaining ties.
 /// </summary>
 public static System.IO.FileInfo[] OrderSheets(IEnumerable<System.IO.FileInfo> sheets)=>sheets.OrderBy(f=>System.Text.RegularExpressions.Regex.Replace(System.IO.Path.GetFileNameWithoutExtension(f.Name),@"\d+",m=>m.Value.PadLeft(20,'0')),StringComparer.OrdinalIgnoreCase).ThenBy(f=>f.Name,StringComparer.OrdinalIgnoreCase).ToArray();
 /// <summary>
 /// Only top-level files are listed, capped at 64 MiB each. Take runs before ordering, so with more
 /// than 10000 images the first 10000 enumerated are the ones sorted.
 /// </summary>
 public static System.IO.FileInfo[] ImageSheets(string folder)=>OrderSheets(new System.IO.DirectoryInfo(folder).EnumerateFiles("*",new System.IO.EnumerationOptions{IgnoreInaccessible=true,AttributesToSkip=System.IO.FileAttributes.Hidden|System.IO.FileAttributes.System|System.IO.FileAttributes.ReparsePoint}).Where(f=>f.Extension.Equals(".jpg",StringComparison.OrdinalIgnoreCase)||f.Extension.Equals(".jpeg",StringComparison.OrdinalIgnoreCase)||f.Extension.Equals(".png",StringComparison.OrdinalIgnoreCase)).Where(f=>f.Length>0&&f.Length<=64L*1024*1024).Take(10000));
 public static bool IsVisual(byte[] png)
 {
  using var bitmap=SkiaSharp.SKBitmap.Decode(png);if(bitmap is null)return false;
  using var sample=bitmap.Resize(new SkiaSharp.SKSizeI(96,72),SkiaSharp.SKFilterQuality.Medium);var colors=sample.Pixels;
  // Background is the most common colour bucket at 16 levels per channel, represented by the first
  // pixel of that bucket.
  var background=colors.GroupBy(c=>(c.Red/16,c.Green/16,c.Blue/16)).OrderByDescending(g=>g.Count()).First().First();
  int visible=0,content=0;
  // The loop stops one short of each edge so that the right, lower and diagonal neighbours stay in
  // range. A content pixel is visible and has all three of those neighbours visible and close in
  // colour.
  for(int y=0;y<71;y++)for(int x=0;x<95;x++){int i=y*96+x;if(!Visible(i))continue;visible++;if(Visible(i+1)&&Visible(i+96)&&Visible(i+97)&&ColorDistance(colors[i],colors[i+1])<40&&ColorDistance(colors[i],colors[i+96])<40)content++;}
  // For 6912 sampled pixels, the image needs at least 553 visible and 139 content pixels.
  return visible>colors.Length*.08&&content>colors.Length*.02;
  bool Visible(int i)=>colors[i].Alpha>32&&ColorDistance(colors[i],background)>45;
 }
 /// <summary>
 /// Returns the largest per-channel difference, from 0 to 255, ignoring alpha.
 /// </summary>
 internal static int ColorDistance(SkiaSharp.SKColor a,SkiaSharp.SKColor b)=>System.Math.Max(System.Math.Abs(a.Red-b.Red),System.Math.Max(System.Math.Abs(a.Green-b.Green),System.Math.Abs(a.Blue-b.Blue)));
 public static byte[] Compose(byte[]? page,string framePath,int size,string category="")
 {
  using var frame=SkiaSharp.SKBitmap.Decode(framePath)??throw new System.IO.InvalidDataException("Нет изображения папки.");
  // A null page is allowed, but bytes that fail to decode throw.
  using var image=page is null?null:SkiaSharp.SKBitmap.Decode(page)??throw new System.IO.InvalidDataException("Нет изображения страницы.");
  // Height keeps the frame's aspect at the given width, and width is then height times about
  // 1.156. A square frame at size 256 gives 296×256, so the frame is stretched horizontally.
  int height=System.Math.Max(1,(int)System.Math.Round(size*(double)frame.Height/frame.Width)),width=System.Math.Max(1,(int)System.Math.Round(height*.62*(4d/3d)/.715));
  using var output=new SkiaSharp.SKBitmap(width,height);using var canvas=new SkiaSharp.SKCanvas(output);canvas.Clear(SkiaSharp.SKColors.Transparent);
  using var paint=new SkiaSharp.SKPaint{IsAntialias=true,FilterQuality=SkiaSharp.SKFilterQuality.High};canvas.DrawBitmap(frame,new SkiaSharp.SKRect(0,0,width,height),paint);
  var area=new SkiaSharp.SKRect(width*.158f,height*.218f,width*.873f,height*.838f);
  // The rounded, antialiased clip keeps both the fill and any overflowing page inside the area.
  using(var path=new SkiaSharp.SKPath()){path.AddRoundRect(area,width*.05f,width*.05f);canvas.ClipPath(path,SkiaSharp.SKClipOperation.Intersect,true);
  // Src blending replaces the frame pixels inside the clip with an opaque tint.
  canvas.DrawColor(new(230,227,241),SkiaSharp.SKBlendMode.Src);
  // Taking the larger ratio fills the whole area. An area of 200×150 with a 400×200 page gives
  // scale 0.75 and a 300×150 draw, with 50 clipped on each side.
  if(image is not null){float scale=System.Math.Max(area.Width/image.Width,area.Height/image.Height);float w=image.Width*scale,h=image.Height*scale;canvas.DrawBitmap(image,SkiaSharp.SKRect.Create(area.MidX-w/2,area.MidY-h/2,w,h),paint);}
  else
  {
   // Labels that map to the same icon collapse into one centred icon. Unknown labels, including an
   // empty category string, become "unknown".
   string[] categories=[.. category.Split('\n').Select<string,string>(c=>c switch{"Таблицы"=>"spreadsheets","Текст"=>"text","Документы" or "Презентации"=>"documents","Архивы"=>"archives","Аудио"=>"audio","Код"=>"code","Приложения"=>"applications","Данные" or "Служебные файлы"=>"data",_=>"unknown"}).Distinct().Take(2)];
   float itemWidth=area.Width/categories.Length;
   for(int i=0;i<categories.Length;i++)
   {
    // Icons are read from a FileTypes folder beside the frame's own directory; a null picture
    // leaves its slot empty.
    using var svg=new Svg.Skia.SKSvg();var picture=svg.Load(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(framePath)!,"..","FileTypes",categories[i]+".svg"));
    // Each icon is 94% of the smaller of its slot width and the area height, centred in its slot.
    // It is scaled per axis so its CullRect fills that square.
    if(picture is null)continue;float iconSize=System.Math.Min(itemWidth,area.Height)*.94f;canvas.Save();canvas.Translate(area.Left+itemWidth*(i+.5f)-iconSize/2,area.MidY-iconSize/2);canvas.Scale(iconSize/picture.CullRect.Width,iconSize/picture.CullRect.Height);canvas.Translate(-picture.CullRect.Left,-picture.CullRect.Top);canvas.DrawPicture(picture);canvas.Restore();
   }
  }
  }
  using var final=SkiaSharp.SKImage.FromBitmap(output);using var encoded=final.Encode(SkiaSharp.SKEncodedImageFormat.Png,100);return encoded.ToArray();
 }
}
