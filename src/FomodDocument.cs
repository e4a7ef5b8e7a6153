/*
 * Reads a FOMOD installer config out of a mod archive, rejects anything outside a fixed whitelist
 * of elements and attributes, and turns it into steps, groups and options. The constructor
 * extracts ModuleConfig.xml, validates the whole tree before reading any field, then reads
 * metadata and the optional Info.xml to build an identity string. Type and ResolvePaths are used
 * later with a FomodSession: the session is recalculated first, then candidate file elements are
 * gathered, ordered by priority and document order, and mapped to destinations where the last
 * writer wins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;


namespace SolmeDor
{
 internal sealed class FomodDocument
 {
  internal ModArchive Archive { get; }
  /// <summary>
  /// Archive folder that holds fomod/ModuleConfig.xml, with no trailing slash:
  /// "Mod/fomod/ModuleConfig.xml" gives "Mod", and a config at the archive root gives "". The slice
  /// relies on the cleaned path ending in that suffix.
  /// </summary>
  internal string Root { get; }
  internal string ConfigHash { get; }
  internal string Name = "", ModuleName = "", Version = "", Identity = "", Image = "";
  internal List<FomodStep> Steps = new();
  internal List<XElement> Required = new(), Conditional = new();
  internal XElement Dependencies;
  internal FomodDocument(ModArchive archive, string installer)
  {
    // Validate runs before any element is read, so every later lookup only meets whitelisted
    // structure.
    Archive=archive; installer=ModPaths.Clean(installer,false); Root=installer[..(installer.Length-"fomod/ModuleConfig.xml".Length)].TrimEnd('/'); string temp=archive.Extract(installer); ConfigHash=Hashing.Sha256(temp); var config=ModPaths.Xml(temp).Root??throw new InvalidDataException("Пустой XML FOMOD.");
    if(config.Name.LocalName!="config") throw new InvalidDataException("Корень ModuleConfig.xml должен быть config.");
    Validate(config);
    string? requiredClient=config.Attribute("solrotorClientVersion")?.Value;
    // A declared solrotorClientVersion needs three things: a verified manifest, a parseable
    // version, and an assembly version no lower than it. If any one fails, installation stops.
    if(requiredClient is not null&&(!Archive.HasVerifiedManifest||!System.Version.TryParse(requiredClient,out var requiredClientVersion)||typeof(FomodDocument).Assembly.GetName().Version<requiredClientVersion))
     throw new InvalidDataException("Этот пакет требует обновлённого клиента Solrotor из архива FLORA. Замените EXE в папке основного клиента и повторите установку.");
    // With no moduleName element, the name falls back to the archive file name without its
    // extension.
    ModuleName=config.Element("moduleName")?.Value??Path.GetFileNameWithoutExtension(archive.ArchivePath); Name=ModuleName;
    Image=config.Element("moduleImage")?.Attribute("path")?.Value??""; Dependencies=config.Element("moduleDependencies")!;
    Required=config.Element("requiredInstallFiles")?.Elements().ToList()??new(); Conditional=config.Element("conditionalFileInstalls")?.Element("patterns")?.Elements("pattern").ToList()??new();
    // Identity precedence is Id (or ID) as "nexus:", then Website as "website:", then the name as
    // "fomod:". Website " Foo/ " becomes "website:foo", and a name "My Mod" becomes "fomod:my
    // mod". Without Info.xml, only the name form is used.
    string infoPath=ModArchive.Join(Root,"fomod/Info.xml"); if(archive.Contains(infoPath)){var info=ModPaths.Xml(archive.Extract(infoPath)).Root; Name=info?.Element("Name")?.Value??Name; Version=info?.Element("Version")?.Value??""; string id=info?.Element("Id")?.Value??info?.Element("ID")?.Value??""; string site=info?.Element("Website")?.Value??""; Identity=!string.IsNullOrWhiteSpace(id)?"nexus:"+id:!string.IsNullOrWhiteSpace(site)?"website:"+site.Trim().TrimEnd('/').ToLowerInvariant():"fomod:"+Name.Trim().ToLowerInvariant();} else Identity="fomod:"+Name.Trim().ToLowerInvariant();
    // Ids are positions after Ordered has sorted, such as "step:0/group:1/option:2", so they
    // depend on the order attribute and not on the raw XML order. A repeated flag name in one
    // option keeps its last value.
    int si=0; foreach(var s in Ordered(config.Element("installSteps"),"installStep")){var step=new FomodStep{Id="step:"+(si++),Name=RequiredAttr(s,"name"),Visible=s.Element("visible")}; int gi=0; foreach(var g in Ordered(s.Element("optionalFileGroups"),"group")){var group=new FomodGroup{Id=step.Id+"/group:"+(gi++),Name=RequiredAttr(g,"name"),Kind=RequiredAttr(g,"type")}; Ensure(group.Kind,new[]{"SelectExactlyOne","SelectAtMostOne","SelectAtLeastOne","SelectAny","SelectAll"},"тип группы"); int oi=0; foreach(var p in Ordered(g.Element("plugins"),"plugin")){var option=new FomodOption{Id=group.Id+"/option:"+(oi++),Name=RequiredAttr(p,"name"),Description=p.Element("description")?.Value??"",Image=p.Element("image")?.Attribute("path")?.Value??"",Descriptor=p.Element("typeDescriptor"),Files=p.Element("files")?.Elements().ToList()??new()}; foreach(var f in p.Element("conditionFlags")?.Elements("flag")??Enumerable.Empty<XElement>()) option.Flags[RequiredAttr(f,"name")]=f.Value; group.Options.Add(option);} step.Groups.Add(group);} Steps.Add(step);}
  }
  /// <summary>
  /// Order defaults to Ascending, even when the parent is missing. Ascending and Descending sort by
  /// the name attribute, ignoring case, while Explicit keeps document order.
  /// </summary>
  static IEnumerable<XElement> Ordered(XElement? parent,string name){var items=parent?.Elements(name)??Enumerable.Empty<XElement>(); string order=parent?.Attribute("order")?.Value??"Ascending"; Ensure(order,new[]{"Explicit","Ascending","Descending"},"порядок"); return order=="Explicit"?items:order=="Ascending"?items.OrderBy(x=>x.Attribute("name")?.Value,StringComparer.OrdinalIgnoreCase):items.OrderByDescending(x=>x.Attribute("name")?.Value,StringComparer.OrdinalIgnoreCase);}
  /// <summary>
  /// Each allowed element name maps to the child names it may contain. An element whose name is not
  /// a key here is rejected by Validate.
  /// </summary>
  static readonly Dictionary<string,string[]> Children=new(){{"config",new[]{"moduleName","moduleImage","moduleDependencies","requiredInstallFiles","installSteps","conditionalFileInstalls"}},{"moduleName",Array.Empty<string>()},{"moduleImage",Array.Empty<string>()},{"moduleDependencies",new[]{"dependencies","fileDependency","flagDependency","gameDependency","foseDependency"}},{"dependencies",new[]{"dependencies","fileDependency","flagDependency","gameDependency","foseDependency"}},{"visible",new[]{"dependencies","fileDependency","flagDependency","gameDependency","foseDependency"}},{"fileDependency",Array.Empty<string>()},{"flagDependency",Array.Empty<string>()},{"gameDependency",Array.Empty<string>()},{"foseDependency",Array.Empty<string>()},{"requiredInstallFiles",new[]{"file","folder"}},{"files",new[]{"file","folder"}},{"file",Array.Empty<string>()},{"folder",Array.Empty<string>()},{"installSteps",new[]{"installStep"}},{"installStep",new[]{"visible","optionalFileGroups"}},{"optionalFileGroups",new[]{"group"}},{"group",new[]{"plugins"}},{"plugins",new[]{"plugin"}},{"plugin",new[]{"description","image","files","conditionFlags","typeDescriptor"}},{"description",Array.Empty<string>()},{"image",Array.Empty<string>()},{"conditionFlags",new[]{"flag"}},{"flag",Array.Empty<string>()},{"typeDescriptor",new[]{"type","dependencyType"}},{"type",Array.Empty<string>()},{"dependencyType",new[]{"defaultType","patterns"}},{"defaultType",Array.Empty<string>()},{"patterns",new[]{"pattern"}},{"pattern",new[]{"dependencies","type","files"}},{"conditionalFileInstalls",new[]{"patterns"}}};
  /// <summary>
  /// Permitted plain attributes per element. An element with no entry here accepts only namespace
  /// declarations.
  /// </summary>
  static readonly Dictionary<string,string[]> Attributes=new(){{"config",new[]{"solrotorClientVersion"}},{"moduleName",new[]{"position","colour"}},{"moduleImage",new[]{"path","showImage","showFade","height"}},{"moduleDependencies",new[]{"operator"}},{"dependencies",new[]{"operator"}},{"visible",new[]{"operator"}},{"fileDependency",new[]{"file","state"}},{"flagDependency",new[]{"flag","value"}},{"gameDependency",new[]{"version"}},{"foseDependency",new[]{"version"}},{"file",new[]{"source","destination","priority","alwaysInstall","installIfUsable"}},{"folder",new[]{"source","destination","priority","alwaysInstall","installIfUsable"}},{"installSteps",new[]{"order"}},{"installStep",new[]{"name"}},{"optionalFileGroups",new[]{"order"}},{"group",new[]{"name","type"}},{"plugins",new[]{"order"}},{"plugin",new[]{"name"}},{"image",new[]{"path"}},{"flag",new[]{"name"}},{"type",new[]{"name"}},{"defaultType",new[]{"name"}}};
  static void Validate(XElement element)
  {
   string name=element.Name.LocalName;
   // Elements in any XML namespace are rejected, even if their local name is known.
   if(element.Name.NamespaceName.Length!=0||!Children.TryGetValue(name,out var children))throw new InvalidDataException("Неподдерживаемая конструкция XML FOMOD: "+element.Name);
   foreach(var a in element.Attributes())
   {
    // The XML Schema instance location attributes are tolerated only on the root config element.
    bool schema=name=="config"&&a.Name.NamespaceName=="http://www.w3.org/2001/XMLSchema-instance"&&a.Name.LocalName is "noNamespaceSchemaLocation" or "schemaLocation";
    if(!(a.IsNamespaceDeclaration||schema||(a.Name.NamespaceName.Length==0&&(Attributes.GetValueOrDefault(name)??Array.Empty<string>()).Contains(a.Name.LocalName))))
     throw new InvalidDataException("Неподдерживаемый атрибут FOMOD: "+name+"/"+a.Name);
   }
   // A pattern's allowed children depend on its grandparent. Under dependencyType it holds
   // dependencies and type, and under conditionalFileInstalls it holds dependencies and files.
   if(name=="pattern")children=element.Parent?.Parent?.Name.LocalName switch{"dependencyType"=>new[]{"dependencies","type"},"conditionalFileInstalls"=>new[]{"dependencies","files"},_=>throw new InvalidDataException("Неизвестный контекст pattern FOMOD.")};
   // These elements may hold each child name at most once, because later code reads them with
   // Element(), which would silently take only the first.
   if(name is "config" or "plugin" or "installStep" or "dependencyType" or "typeDescriptor" or "pattern")
    foreach(var duplicate in element.Elements().GroupBy(c=>c.Name.LocalName).Where(g=>g.Count()>1))throw new InvalidDataException("Повторный элемент FOMOD: "+name+"/"+duplicate.Key);
   // Together with the duplicate check above, this leaves a typeDescriptor with at most one child,
   // either type or dependencyType.
   if(name=="typeDescriptor"&&element.Elements().Count()>1) throw new InvalidDataException("typeDescriptor должен содержать type либо dependencyType.");
   // Children are validated recursively before this element's own value checks below.
   foreach(var child in element.Elements()){if(!children.Contains(child.Name.LocalName))throw new InvalidDataException("Неподдерживаемая конструкция FOMOD: "+name+"/"+child.Name);Validate(child);}
   if(name is "type" or "defaultType")Ensure(RequiredAttr(element,"name"),new[]{"Required","Optional","Recommended","NotUsable","CouldBeUsable"},"тип варианта");
   if(name is "fileDependency"){ModPaths.Clean(RequiredAttr(element,"file"),false);Ensure(RequiredAttr(element,"state"),new[]{"Active","Inactive","Missing"},"состояние файла");}
   if(name is "dependencies" or "moduleDependencies" or "visible")Ensure(element.Attribute("operator")?.Value??"And",new[]{"And","Or"},"оператор зависимостей");
   // Priority must parse as an int, which the (int?) cast in ResolvePaths relies on. The boolean
   // flags accept true/false in any case, or 0/1.
   if(name is "file" or "folder"){ModPaths.Clean(RequiredAttr(element,"source"),allowRoot:true);ModPaths.Clean(element.Attribute("destination")?.Value??"",allowRoot:true);if(element.Attribute("priority")is not null&&!int.TryParse(element.Attribute("priority")!.Value,out _))throw new InvalidDataException("Некорректный приоритет файла FOMOD.");foreach(var a in new[]{"alwaysInstall","installIfUsable"})if(element.Attribute(a)is not null&&!bool.TryParse(element.Attribute(a)!.Value,out _)&&element.Attribute(a)!.Value is not "0" and not "1")throw new InvalidDataException("Некорректное логическое значение FOMOD: "+a);}
  }
  internal static string RequiredAttr(XElement e,string a)=>e.Attribute(a)?.Value??throw new InvalidDataException("Отсутствует обязательный атрибут "+e.Name+"/"+a);
  static void Ensure(string value,string[] allowed,string what){if(!allowed.Contains(value))throw new InvalidDataException("Неподдерживаемый "+what+" FOMOD: "+value);}
  /// <summary>
  /// A direct type wins. With no descriptor, the type is "Optional". Otherwise the first pattern
  /// whose dependencies evaluate true gives the type, and defaultType is used only when none
  /// matches.
  /// </summary>
  internal string Type(FomodOption o,FomodEnvironment env,IReadOnlyDictionary<string,string> flags)
  {
    var direct=o.Descriptor?.Element("type"); if(direct!=null)return RequiredAttr(direct,"name");
    var dependency=o.Descriptor?.Element("dependencyType"); if(dependency==null)return "Optional";
    foreach(var pattern in dependency.Element("patterns")?.Elements("pattern")??Enumerable.Empty<XElement>())if(env.Evaluate(pattern.Element("dependencies"),flags))return RequiredAttr(pattern.Element("type")??throw new InvalidDataException("В pattern отсутствует type."),"name");
    return RequiredAttr(dependency.Element("defaultType")??throw new InvalidDataException("В dependencyType отсутствует defaultType."),"name");
  }
  /// <summary>
  /// With a stream store and a verified manifest, files come from the archive's verified streaming
  /// path. Otherwise each source entry is extracted individually.
  /// </summary>
  internal List<ModInput> ResolveFiles(FomodSession session,UserModStore? streamStore=null)
  {
    var paths=ResolvePaths(session);
    if(streamStore!=null&&Archive.HasVerifiedManifest)return Archive.ResolvedFilesVerifiedStream(paths,streamStore);
    return paths.Select(f=>new ModInput{RelativePath=f.relative,SourcePath=Archive.Extract(f.source)}).ToList();
  }
  internal List<(string source,string relative)> ResolvePaths(FomodSession session)
  {
    // Recalculation refreshes VisibleSteps, Selected, Types and Flags before they are read, and
    // any session error aborts resolution.
    session.Recalculate();
    if(session.Errors.Count>0)throw new InvalidDataException(string.Join("\r\n",session.Errors));
    // seq records one global document order across required files, then option files, then
    // conditional files. It breaks ties between equal priorities.
    var candidates=new List<(XElement e,int order)>();int seq=0;
    void add(IEnumerable<XElement> files){foreach(var f in files)candidates.Add((f,seq++));}
    add(Required);
    foreach(var step in Steps)foreach(var group in step.Groups)foreach(var option in group.Options)
    {
      // A selection in a step that is not currently visible does not count.
      bool selected=session.VisibleSteps.Contains(step)&&session.Selected.Contains(option.Id);
      string type=session.Types.GetValueOrDefault(option.Id,"NotUsable");
      // An option's file is taken when the option is selected, when the file has alwaysInstall, or
      // when it has installIfUsable and the option's type is not NotUsable. An option with no
      // recorded type counts as NotUsable.
      add(option.Files.Where(f=>selected||Bool(f,"alwaysInstall")||(Bool(f,"installIfUsable")&&type!="NotUsable")));
    }
    foreach(var p in Conditional)if(session.Environment.Evaluate(p.Element("dependencies"),session.Flags))add(p.Element("files")?.Elements()??Enumerable.Empty<XElement>());
    var dest=new Dictionary<string,ModInput>(StringComparer.OrdinalIgnoreCase);
    // A missing priority counts as 0. Because later entries overwrite the same destination key,
    // higher priority wins, and among equal priorities the later one in document order wins.
    // Example: a required file at 0 and an option file at 1 with one destination give the option's
    // file.
    foreach(var c in candidates.OrderBy(c=>((int?)c.e.Attribute("priority")).GetValueOrDefault()).ThenBy(c=>c.order))
    {
      // A blank source contributes nothing.
      var e=c.e; string sourceRaw=RequiredAttr(e,"source"); if(string.IsNullOrWhiteSpace(sourceRaw))continue;
      // Without a destination attribute, the file keeps its source-relative path.
      string source=ModArchive.Join(Root,sourceRaw); string destination=ModPaths.Clean(e.Attribute("destination")?.Value??sourceRaw,allowRoot:true);
      if(e.Name.LocalName=="file")
      {
       // An empty destination places the file under its own name at the top. A raw destination
       // ending in a slash is treated as a folder, and the source file name is appended.
       if(destination.Length==0)destination=source.Split('/').Last();
       else if((e.Attribute("destination")?.Value??"").EndsWith('/')||(e.Attribute("destination")?.Value??"").EndsWith('\\'))destination+="/"+source.Split('/').Last();
       dest[ModPaths.Key(destination)]=new ModInput{RelativePath=destination,SourcePath=source};
       continue;
      }
      // An empty source means the folder is the whole archive, so every entry matches the empty
      // prefix.
      string prefix=source.Length==0?"":source+"/";
       var entries=Archive.Entries.Select(p=>p.Replace('\\','/')).Where(p=>p.StartsWith(prefix,StringComparison.OrdinalIgnoreCase)).ToList();
       // A folder element that matches no archive entry fails the whole resolution instead of
       // being skipped.
       if(entries.Count==0)throw new InvalidDataException("Папка FOMOD пуста или отсутствует: "+source);
       foreach(var entry in entries)
       {
        string rel=destination.Length==0?"":destination+"/";
        string fullRel=ModPaths.Clean(rel+entry[prefix.Length..],false);
        // Only for verified archives whose folder source is exactly Data, entries that
        // ModArchive.Companion flags are left out unless ModArchive.RuntimeText accepts their
        // target path.
        if(Archive.HasVerifiedManifest&&prefix.Equals("Data/",StringComparison.OrdinalIgnoreCase)&&ModArchive.Companion(entry)&&!ModArchive.RuntimeText(fullRel))continue;
        dest[ModPaths.Key(fullRel)]=new ModInput{RelativePath=fullRel,SourcePath=entry};
       }
    }
    return dest.Values.Select(f=>(f.SourcePath,f.RelativePath)).ToList();
  }
  /// <summary>
  /// True for "1" or "true" in any case. A missing attribute, "0" or any other value is false.
  /// </summary>
  static bool Bool(XElement e,string a)=>e.Attribute(a)?.Value=="1"||string.Equals(e.Attribute(a)?.Value,"true",StringComparison.OrdinalIgnoreCase);
 }
}
