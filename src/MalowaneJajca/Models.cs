/*
 * Holds the saved map points, viewer settings and object rules, and turns rule definitions into
 * matchers. ObjectCatalogClient downloads a JSON catalog under size and time limits, and
 * ObjectCatalog.Parse validates it into ObjectRule records, compiling the active ones so that one
 * bad regex or color rejects the whole catalog. CompiledObjectRule keeps a copy of a rule with
 * prebuilt regexes and frozen brushes. IncrementalLogReader returns only the complete new lines of
 * a growing file, and ObjectRuleEngine.TryCoordinates pulls a "{x, y, z}" triple out of a line.
 * PointSpatialIndex answers whether a same-type point lies within distance 1, and HotkeySettings
 * parses shortcuts and rejects duplicates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Text.RegularExpressions;
using System.Windows.Input;
using Microsoft.Win32;

namespace MalowaneJajca{
/// <summary>
/// ObjectTypeId links the point to an ObjectRule Id; when a deserialized point lacks it, the
/// initializer leaves the legacy rule Id.
/// </summary>
public class PointData
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public bool Deleted { get; set; }
    public bool Marked { get; set; }
    public string ObjectTypeId { get; set; } = ObjectRule.LegacyId;
}

/// <summary>
/// Older save layout, with integer point keys, a NextId counter and version 2 by default; SaveData
/// below keys points by string and defaults to version 4.
/// </summary>
public class OldSaveData
{
    public int NextId { get; set; }
    public Dictionary<int, PointData> Points { get; set; } = new();
    public int Version { get; set; } = 2;
}

public class SaveData
{
    public Dictionary<string, PointData> Points { get; set; } = new();
    public int Version { get; set; } = 4;
}

public class ViewerProfile{
public List<ObjectRule> ObjectRules { get; set; }
/// <summary>
/// Only a null list (never saved) produces the fallback rule, built from the flat
/// SearchText/ObjectColor/MarkedColor fields with the legacy Id; ObjectColor becomes SelectedColor
/// and MarkedColor UnselectedColor. A saved empty list is returned as is, meaning zero rules, and
/// the fallback is a new list on each call, so edits to it are not stored in the profile.
/// </summary>
public List<ObjectRule> GetObjectRules() => ObjectRules ?? new List<ObjectRule>{new ObjectRule{Id=ObjectRule.LegacyId,Name="Obiekt domyślny",DetectionText=SearchText,SelectedColor=ObjectColor,UnselectedColor=MarkedColor,UnmarkRegex=@"Otrzymałeś.*\(Posiadasz już:.*cukierków\."}};
public int MapStyle { get; set; }
public Dictionary<string,string> AppliedCatalogUpdates { get; set; } = new();
    public string SearchText    { get; set; } = "4l-Halloween-sweets-base";
    public string ObjectColor   { get; set; } = "#FFFF4040";
    public string MarkedColor   { get; set; } = "#FFFFD84D";
    public string MapFile       { get; set; } = "map_base.jpg";
    public string MtaDirectory  { get; set; } = MtaPaths.DefaultDirectory;
    public HotkeySettings Hotkeys { get; set; } = new();
}
/// <summary>
/// Rejects input over 1048576 bytes before parsing, limits JSON nesting to 12, and requires a root
/// object whose schemaVersion is the integer 1 or 2; v is kept for the schema-dependent check
/// below.
/// </summary>
public static class ObjectCatalog{public const int MaxBytes=1048576;public const int MaxObjects=256;public static List<ObjectRule>Parse(byte[] bytes){if(bytes.Length>MaxBytes)throw new InvalidDataException("Katalog obiektów jest zbyt duży.");using var doc=JsonDocument.Parse(bytes,new JsonDocumentOptions{MaxDepth=12});var root=doc.RootElement;int v=0;if(root.ValueKind!=JsonValueKind.Object||!root.TryGetProperty("schemaVersion",out var version)||version.ValueKind!=JsonValueKind.Number||!version.TryGetInt32(out v)||v is not (1 or 2))throw new InvalidDataException("Nieobsługiwany format katalogu obiektów (schemaVersion: 1 lub 2).");
 // An absent, non-array or over-256-element objects value all fail with the same error.
 if(!root.TryGetProperty("objects",out var items)||items.ValueKind!=JsonValueKind.Array||items.GetArrayLength()>MaxObjects)throw new InvalidDataException("Katalog musi zawierać tablicę objects (maksymalnie 256 elementów).");
 var result=new List<ObjectRule>();
 // Required returns string field n: when it is absent it returns fallback if that is non-null and
 // throws otherwise; when present it must be a string of at most max chars and, when nonEmpty, not
 // blank. It rechecks that the item is an object on each call.
 foreach(var item in items.EnumerateArray()){string Required(string n,int max,bool nonEmpty=true,string fallback=null){if(item.ValueKind!=JsonValueKind.Object)throw new InvalidDataException("Obiekt musi być rekordem JSON.");if(!item.TryGetProperty(n,out var p)){if(fallback!=null)return fallback;throw new InvalidDataException("Brak pola "+n+" w katalogu.");}if(p.ValueKind!=JsonValueKind.String)throw new InvalidDataException("Pole "+n+" musi być tekstem.");var s=p.GetString();if(s.Length>max||nonEmpty&&string.IsNullOrWhiteSpace(s))throw new InvalidDataException("Nieprawidłowa wartość pola "+n+".");return s;}
  // An absent flag counts as false; any non-boolean value throws.
  bool Flag(string n){if(!item.TryGetProperty(n,out var p))return false;if(p.ValueKind is not(JsonValueKind.True or JsonValueKind.False))throw new InvalidDataException("Flaga "+n+" musi być true lub false.");return p.GetBoolean();}
  var id=Required("id",128);var remove=Flag("forceremove");var update=Flag("forceupdate");
  // Revision defaults to 1; a fraction, a value beyond int range or anything below 1 throws.
  int revision=1;if(item.TryGetProperty("revision",out var rp)){if(rp.ValueKind!=JsonValueKind.Number||!rp.TryGetInt32(out revision)||revision<1)throw new InvalidDataException("revision musi być dodatnią liczbą całkowitą.");}
  // For forceremove entries the fallbacks make every field but id optional: name becomes the id,
  // both colors white and unmarkRegex empty. detectionText may be absent for every entry since its
  // fallback is "".
  var rule=new ObjectRule{Id=id,Name=Required("name",120,true,remove?id:null),DetectionText=Required("detectionText",1024,false,""),UnmarkRegex=Required("unmarkRegex",4096,false,remove?"":null),SelectedColor=Required("selectedColor",9,true,remove?"#FFFFFF":null),UnselectedColor=Required("unselectedColor",9,true,remove?"#FFFFFF":null),ForceUpdate=update,ForceRemove=remove,Revision=revision};
  // When present, detectionRegex must be non-blank unless removing. When absent, schema 1 accepts
  // a non-blank detectionText alone, because the DetectionRegex getter escapes it; schema 2 always
  // requires the regex.
  if(item.TryGetProperty("detectionRegex",out _))rule.DetectionRegex=Required("detectionRegex",4096,!remove);else if(!remove&&(v==2||string.IsNullOrWhiteSpace(rule.DetectionText)))throw new InvalidDataException(id+": wymagane detectionRegex.");
  // The Id must start with a letter or digit and have 1 to 128 characters from letters, digits,
  // dot, underscore and hyphen.
  if(!Regex.IsMatch(rule.Id,"\\A[a-zA-Z0-9][a-zA-Z0-9._-]{0,127}\\z"))throw new InvalidDataException(rule.Name+": nieprawidłowy identyfikator obiektu.");
  // Colors must be # plus 6 or 8 hex digits; removal entries skip this, since their colors are
  // never used.
  if(!remove&&(!Regex.IsMatch(rule.SelectedColor,"\\A#(?:[0-9a-fA-F]{6}|[0-9a-fA-F]{8})\\z")||!Regex.IsMatch(rule.UnselectedColor,"\\A#(?:[0-9a-fA-F]{6}|[0-9a-fA-F]{8})\\z")))throw new InvalidDataException(rule.Name+": wymagany kolor #RRGGBB lub #AARRGGBB.");
  result.Add(rule);}
 // Duplicate Ids are checked ordinally across all entries, removals included.
 if(result.Select(r=>r.Id).Distinct(StringComparer.Ordinal).Count()!=result.Count)throw new InvalidDataException("Katalog zawiera powtórzone ID.");
 // The compiled list is discarded; Compile runs only so that an invalid regex or color throws
 // here. Detection regexes must differ ignoring case, so two schema-1 entries with the same
 // detectionText collide, since both derive the same escaped regex.
 ObjectRuleEngine.Compile(result.Where(r=>!r.ForceRemove));var active=result.Where(r=>!r.ForceRemove).ToList();if(active.Select(r=>r.DetectionRegex).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=active.Count)throw new InvalidDataException("Katalog zawiera powtórzony regex wykrywania.");
 return result;}
/// <summary>
/// Keeps only the changes CatalogUpdates.Plan marks as Add and returns copies of their incoming
/// rules, so callers cannot alter the parsed records.
/// </summary>
public static List<ObjectRule>FindNew(IEnumerable<ObjectRule>remote,IEnumerable<ObjectRule>local){return CatalogUpdates.Plan(remote,local).Where(c=>c.Kind==CatalogChangeKind.Add).Select(c=>c.Incoming.Copy()).ToList();}}
public sealed class ObjectCatalogClient:IDisposable
{
 public const string Endpoint="https://catalog.example/downloads/objects.json";
 private readonly HttpClient client;
 /// <summary>
 /// Without an injected client a new one with a 10 second timeout is created; Dispose below
 /// disposes the client either way, so an injected one must not be shared past this object.
 /// </summary>
 public ObjectCatalogClient(HttpClient client=null){this.client=client??new HttpClient{Timeout=TimeSpan.FromSeconds(10)};}
 /// <summary>
 /// The linked token adds a 10 second limit on top of the caller's token. Headers are read first,
 /// so a declared Content-Length over MaxBytes fails before any body is read; the running total in
 /// the loop still enforces the cap when that header is missing or false. Non-success status codes
 /// throw from EnsureSuccessStatusCode, and the collected bytes then go through the full Parse
 /// validation.
 /// </summary>
 public async Task<List<ObjectRule>>FetchAsync(CancellationToken cancellationToken=default){using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);timeout.CancelAfter(TimeSpan.FromSeconds(10));var token=timeout.Token;using var request=new HttpRequestMessage(HttpMethod.Get,Endpoint);request.Headers.Accept.ParseAdd("application/json");request.Headers.CacheControl=new(){NoCache=true};using var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,token).ConfigureAwait(false);response.EnsureSuccessStatusCode();if(response.Content.Headers.ContentLength>ObjectCatalog.MaxBytes)throw new InvalidDataException("Katalog obiektów jest zbyt duży.");using var stream=await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);using var data=new MemoryStream();byte[] buffer=new byte[8192];int length;while((length=await stream.ReadAsync(buffer,token).ConfigureAwait(false))>0){if(data.Length+length>ObjectCatalog.MaxBytes)throw new InvalidDataException("Katalog obiektów jest zbyt duży.");data.Write(buffer,0,length);}return ObjectCatalog.Parse(data.ToArray());}
 public void Dispose()=>client.Dispose();}
/// <summary>
/// Only Name raises PropertyChanged; changes to the other properties are not announced.
/// </summary>
public class ObjectRule:INotifyPropertyChanged
{
    public const string LegacyId = "legacy-default";
    /// <summary>
    /// A new rule gets a random 32-hex-digit Id until one is assigned.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string CatalogId { get; set; }
    private string name = "Nowy obiekt";
    public string Name { get => name; set { name = value; PropertyChanged?.Invoke(this, new(nameof(Name))); } }
    public event PropertyChangedEventHandler PropertyChanged;
    public string DetectionText { get; set; } = "";
    private string detectionRegex;
    public string DetectionRegex
    {
        // With no explicit regex the getter derives one from DetectionText, trimmed and escaped: "
        // a.b " yields "a\.b". Setting null returns to the derived form.
        get => detectionRegex ?? Regex.Escape((DetectionText ?? "").Trim());
        set => detectionRegex = value;
    }
    /// <summary>
    /// This and the two flags below use lowercase JSON names; the other properties keep their
    /// default names.
    /// </summary>
    [JsonPropertyName("revision")] public int Revision { get; set; } = 1;
    public string UnmarkRegex { get; set; } = "";
    public string SelectedColor { get; set; } = "#FFFF4040";
    public string UnselectedColor { get; set; } = "#FFFFD84D";
    [JsonPropertyName("forceupdate")] public bool ForceUpdate { get; set; }
    [JsonPropertyName("forceremove")] public bool ForceRemove { get; set; }
    /// <summary>
    /// DetectionRegex is copied through its getter, so a derived regex becomes explicit in the copy
    /// and later DetectionText edits on the copy do not change it. PropertyChanged handlers are not
    /// copied.
    /// </summary>
    public ObjectRule Copy(){return new(){Id=Id,CatalogId=CatalogId,Name=Name,DetectionText=DetectionText,DetectionRegex=DetectionRegex,UnmarkRegex=UnmarkRegex,SelectedColor=SelectedColor,UnselectedColor=UnselectedColor,ForceUpdate=ForceUpdate,ForceRemove=ForceRemove,Revision=Revision};}}

public class CompiledObjectRule
{
    public ObjectRule Definition { get; }
    private readonly Regex unmark;
    private readonly Regex detection;
    public Brush SelectedBrush { get; }
    public Brush UnselectedBrush { get; }
    public CompiledObjectRule(ObjectRule rule)
    {
        // The copy is taken before validation, so later edits to the source rule do not change
        // Definition.
        Definition = rule.Copy();
        if (string.IsNullOrWhiteSpace(rule.Id))
            throw new InvalidDataException(@"Reguła obiektu nie ma identyfikatora (Id).");
        if (string.IsNullOrWhiteSpace(rule.Name))
            throw new InvalidDataException($"Obiekt [{rule.Id}]: wpisz nazwę albo usuń tę regułę z Config.");
        if (string.IsNullOrWhiteSpace(rule.DetectionRegex))
            throw new InvalidDataException($"{rule.Name} [{rule.Id}]: pusty regex wykrywania. Uzupełnij go albo usuń tę regułę z Config.");
        // Matching is case-insensitive with a 50 ms timeout per match; a slow pattern throws
        // RegexMatchTimeoutException when MatchesDetection runs, not here.
        try{detection=new(rule.DetectionRegex,RegexOptions.IgnoreCase|RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(50));}
        catch(ArgumentException ex){throw new InvalidDataException($"{rule.Name}: nieprawidłowy regex wykrywania. {ex.Message}");}
        // Brushes are frozen so they can be shared across threads; any conversion failure is
        // reported as the same color error.
        try{SelectedBrush=new SolidColorBrush((Color)ColorConverter.ConvertFromString(rule.SelectedColor));UnselectedBrush=new SolidColorBrush((Color)ColorConverter.ConvertFromString(rule.UnselectedColor));SelectedBrush.Freeze();UnselectedBrush.Freeze();}
        catch{throw new InvalidDataException($"{rule.Name}: nieprawidłowy kolor. Użyj #RRGGBB lub #AARRGGBB.");}
        // A blank unmark regex leaves the field null, and MatchesConsole then returns false for
        // every line.
        try{if(!string.IsNullOrWhiteSpace(rule.UnmarkRegex))unmark=new(rule.UnmarkRegex,RegexOptions.IgnoreCase|RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(50));}
        catch(ArgumentException ex){throw new InvalidDataException($"{rule.Name}: nieprawidłowy regex odznaczenia. {ex.Message}");}
    }
    public bool MatchesConsole(string line)=>unmark?.IsMatch(line)??false;
    public bool MatchesDetection(string line)=>detection.IsMatch(line);
}

public sealed class PointSpatialIndex
{private readonly Dictionary<(string Type,long X,long Y,long Z),List<PointData>> cells=new();
public PointSpatialIndex(IEnumerable<PointData>points){foreach(var p in points)Add(p);}
/// <summary>
/// Floors to unit cells, so -0.5 goes to cell -1 and 2.7 to cell 2.
/// </summary>
private static long Cell(double value)=>(long)Math.Floor(value);
public void Add(PointData point){var key=(point.ObjectTypeId,Cell(point.X),Cell(point.Y),Cell(point.Z));if(!cells.TryGetValue(key,out var list))cells[key]=list=new();list.Add(point);}
/// <summary>
/// A point within distance 1 can be at most one cell away on each axis, so the 27 surrounding cells
/// of the same type cover every candidate. Squared distances are compared against 1 plus a small
/// tolerance: for a query at (0.2,0,0), a point at (1.1,0,0) in cell 1 gives 0.81 and matches.
/// Deleted and Marked flags are not checked.
/// </summary>
public bool ContainsNearby(string type,double x,double y,double z){long cx=Cell(x),cy=Cell(y),cz=Cell(z);for(int ox=-1;ox<=1;ox++)for(int oy=-1;oy<=1;oy++)for(int oz=-1;oz<=1;oz++)if(cells.TryGetValue((type,cx+ox,cy+oy,cz+oz),out var list))foreach(var p in list)if(Math.Pow(p.X-x,2)+Math.Pow(p.Y-y,2)+Math.Pow(p.Z-z,2)<=1.0000000001)return true;return false;}}

public static class ObjectRuleEngine
{
    /// <summary>
    /// The first invalid rule throws; after that, Ids must be unique ordinally.
    /// </summary>
    public static List<CompiledObjectRule> Compile(IEnumerable<ObjectRule> rules)
    {
        var compiled = rules.Select(rule => new CompiledObjectRule(rule)).ToList();
        if (compiled.Select(r => r.Definition.Id).Distinct(StringComparer.Ordinal).Count() != compiled.Count)
            throw new InvalidDataException(@"Obiekty mają powtórzone identyfikatory.");
        return compiled;
    }

    /// <summary>
    /// Optional sign, digits with an optional fraction or a leading-dot fraction, and an optional
    /// exponent; no grouping separators.
    /// </summary>
    private const string Number=@"([-+]?(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][-+]?\d+)?)";
    private static readonly Regex Coordinates=new(@"\{\s*"+Number+@"\s*,\s*"+Number+@"\s*,\s*"+Number+@"\s*\}",RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(50));
    public static bool TryCoordinates(string line,out double x,out double y,out double z)
    {
        x=y=z=0;
        var m=Coordinates.Match(line);
        // Only the first braced triple in the line is used. All three values must be finite, and x
        // and y must lie within ±3000 while z has no range: "{ 12.5, -3, 4 }" succeeds, while
        // "{1e400,0,0}" parses to infinity and fails.
        return m.Success
               &&double.TryParse(m.Groups[1].Value,System.Globalization.CultureInfo.InvariantCulture,out x)
               &&double.TryParse(m.Groups[2].Value,System.Globalization.CultureInfo.InvariantCulture,out y)
               &&double.TryParse(m.Groups[3].Value,System.Globalization.CultureInfo.InvariantCulture,out z)
               &&double.IsFinite(x)&&double.IsFinite(y)&&double.IsFinite(z)
               &&Math.Abs(x)<=3000&&Math.Abs(y)<=3000;
    }

    /// <summary>
    /// Rounds to two decimals with invariant formatting: ("t", 1.5, -2, 3.456) gives
    /// "t|1.50|-2.00|3.46", so points closer than the rounding share a key.
    /// </summary>
    public static string PointKey(string typeId,double x,double y,double z)
        => string.Create(System.Globalization.CultureInfo.InvariantCulture,$"{typeId}|{x:F2}|{y:F2}|{z:F2}");

    public static PointData UnmarkNearest(IEnumerable<PointData> points,string typeId,double x,double y,double z)
    {
        // 25 is a squared distance, so only points within 5 units qualify.
        PointData best=null;double bestDistance=25;
        foreach(var point in points)
        {
            if(point.Deleted||!point.Marked||point.ObjectTypeId!=typeId)continue;
            var distance=Math.Pow(point.X-x,2)+Math.Pow(point.Y-y,2)+Math.Pow(point.Z-z,2);
            // Using <= means a tie goes to the later point in the sequence.
            if(double.IsFinite(distance)&&distance<=bestDistance){best=point;bestDistance=distance;}
        }
        // This mutates the point itself; null is returned when no deleted-free, marked point of
        // the type is in range.
        if(best!=null)best.Marked=false;
        return best;
    }
}

public class IncrementalLogReader{
    private string currentPath;
    /// <summary>
    /// Byte offset where the next read starts.
    /// </summary>
    private long position;
    private readonly bool startAtEnd;
    public bool WasReset { get; private set; }
    /// <summary>
    /// The decoder carries incomplete multi-byte UTF-8 sequences between calls, and pending holds
    /// text after the last newline.
    /// </summary>
    private System.Text.Decoder decoder=System.Text.Encoding.UTF8.GetDecoder();
    private string pending="";
    public IncrementalLogReader(bool startAtEnd=false){this.startAtEnd=startAtEnd;}
    public void Reset(){currentPath=null;position=0;decoder.Reset();pending="";}
    public IEnumerable<string> ReadLines(string path){
        // A missing file returns nothing and leaves the saved path, position and pending text as
        // they were.
        WasReset=false;if(!File.Exists(path))return Array.Empty<string>();
        using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete);
        // A different path, compared case-insensitively, starts from scratch; with startAtEnd the
        // existing content is skipped and only later appends are read.
        if(!string.Equals(currentPath,path,StringComparison.OrdinalIgnoreCase)){Reset();currentPath=path;WasReset=true;if(startAtEnd)position=stream.Length;}
        // A file shorter than the saved position is treated as rewritten and read again from the
        // start.
        if(stream.Length<position){position=0;decoder.Reset();pending="";WasReset=true;}
        stream.Position=position;
        var text=new System.Text.StringBuilder(pending);
        byte[] bytes=new byte[8192];char[] chars=new char[System.Text.Encoding.UTF8.GetMaxCharCount(bytes.Length)];int read;
        while((read=stream.Read(bytes))>0)text.Append(chars,0,decoder.GetChars(bytes,0,read,chars,0));
        position=stream.Position;
        var content=text.ToString();
        // Only complete lines are returned: "a\r\nb\nc" returns "a" and "b" and keeps "c" as
        // pending until a newline arrives.
        int boundary=content.LastIndexOf('\n');
        if(boundary<0){pending=content;return Array.Empty<string>();}
        pending=content[(boundary+1)..];
        return content[..boundary].Split('\n').Select(line=>line.TrimEnd('\r')).ToArray();
    }
}

public class HotkeySettings
{
    public string Fullscreen { get; set; } = "F11";
    public string Size { get; set; } = "F2";
    public string Opacity { get; set; } = "F3";
    public string ZoomOut { get; set; } = "F6";
    public string ZoomIn { get; set; } = "F7";
    public string DeleteNearest { get; set; } = "F9";

    /// <summary>
    /// Ids 9000 to 9005 are fixed per action, paired with display names and the current key
    /// strings.
    /// </summary>
    public IEnumerable<(int Id,string Name,string Value)> Bindings()=>new[]
    {
        (9000,"Pełny ekran",Fullscreen),(9001,"Rozmiar okna",Size),(9002,"Przezroczystość",Opacity),
        (9003,"Oddalanie",ZoomOut),(9004,"Przybliżanie",ZoomIn),(9005,"Usuń najbliższy punkt",DeleteNearest)
    };
    public static KeyGesture Parse(string value)
    {
        // A blank value or "Brak" in any case means unbound and returns null; strings the
        // converter cannot read may throw from the converter itself.
        if(string.IsNullOrWhiteSpace(value)||value.Equals("Brak",StringComparison.OrdinalIgnoreCase))return null;
        if(new KeyGestureConverter().ConvertFromInvariantString(value) is not KeyGesture gesture||gesture.Key==Key.None)
            throw new InvalidDataException("Nieprawidłowy skrót: "+value);
        return gesture;
    }
    public void Validate()
    {
        // Duplicates are judged by key plus modifiers; unbound actions are skipped and the first
        // conflict throws.
        var seen=new HashSet<(Key,ModifierKeys)>();
        foreach(var b in Bindings())
        {
            var gesture=Parse(b.Value);
            if(gesture!=null&&!seen.Add((gesture.Key,gesture.Modifiers)))
                throw new InvalidDataException("Skrót "+b.Value+" jest przypisany do więcej niż jednej akcji.");
        }
    }
}
}
