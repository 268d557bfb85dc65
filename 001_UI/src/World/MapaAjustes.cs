/*
 * Loads a per-map JSON file of adjustments from the "mapas" folder under the system directory and
 * keeps them in static fields, which the other public methods read later. Aplicar clears every
 * field, parses the file, fills the per-cell tables and optional settings, scales the light in the
 * Rsw, and removes and adds models. AplicarTerreno, AplicarSombra, AplicarAndar and AplicarChao
 * then rewrite Gnd and Gat data from that shared state, so they only reflect the map last passed
 * to Aplicar. MontarNossos3D builds glTF scenes for the placements collected in Glbs and loads
 * each file through a cache.
 */
using System.Collections.Generic;
using System.IO;
using Godot;
using EvneVik.Core;
using EvneVik.Formats;
using EvneVik.Resources;
using EvneVik.Render;
namespace EvneVik.World;
/// <summary>
/// A glTF placement taken from a "por" entry whose file has the "glb:" prefix. Escala starts at 1,
/// so an entry with no scale keeps the model's own size.
/// </summary>
public static class MapaAjustes{public sealed class Nosso3D{public string Arquivo;public Vector3 Posicao;public float Giro;public float Escala=1f;}
/// <summary>
/// Scale factor applied to every model added as an Rsw.Model in Mexer, so a JSON escala of 2
/// becomes 0.4 on each axis.
/// </summary>
public const float EscalaNormal=0.2f;
public const string PastaGlb="models/mapa";
public const string PrefixoGlb="glb:";
public static List<Nosso3D> Glbs=new();
/// <summary>
/// Per-cell tables keyed by (x, y). Aplicar replaces them on each call, and a later duplicate cell
/// in the JSON overwrites an earlier one.
/// </summary>
public static Dictionary<(int,int),string> Chao=new();
public static Dictionary<(int,int),float> Terreno=new();
public static Dictionary<(int,int),float> Sombra=new();
public static Dictionary<(int,int),int> Grama=new();
public static Dictionary<(int,int),int> Andar=new();
public static float? AguaNivel;
/// <summary>
/// Inclusive bounds [x1, y1, x2, y2] in gat cells, read by Mexer and AplicarAndar. Unlike climate
/// zones, the corners are kept in the order they were given.
/// </summary>
public static int[] Area;
public static bool? Ceu,AoArLivre;
public static float? Luz;
/// <summary>As zonas de clima do mapa; null quando o ajuste nao traz nenhuma zona valida.</summary>
public static List<ZonaDeClima> ClimaZonas;
/// <summary>
/// All four edges are inclusive. Aplicar sorts the corners, so X1 &lt;= X2 and Y1 &lt;= Y2.
/// </summary>
public sealed record ZonaDeClima(WeatherKind Clima,int X1,int Y1,int X2,int Y2){public bool Tem(float x,float y)=>x>=X1&&x<=X2&&y>=Y1&&y<=Y2;}
public static bool? AcumulaNeve;
/// <summary>Se o mapa tem dia e noite; null quando o ajuste nao diz.</summary>
public static bool? DiaNoite;
/// <summary>O nome de onde o mapa pega a neblina; null quando o ajuste nao diz.</summary>
public static string NeblinaDe;
public static void Aplicar(string mapa,Rsw rsw,Gnd gnd){
 // Everything is cleared before the file check, so a map with no JSON file, or with an unreadable
 // one, does not inherit the previous map's settings.
 Glbs=new();Chao=new();Andar=new();Terreno=new();Sombra=new();Grama=new();AguaNivel=null;AoArLivre=null;Ceu=null;Luz=null;Area=null;ClimaZonas=null;AcumulaNeve=null;DiaNoite=null;NeblinaDe=null;
 var f=Path.Combine(ClientConfig.SystemDir,"mapas",mapa+".json");if(!File.Exists(f)) return;
 // On a parse error or a non-object root, Aplicar logs a warning and returns with all fields
 // cleared, and no models are removed or added.
 Godot.Collections.Dictionary d;try{var v=Json.ParseString(File.ReadAllText(f));if(v.VariantType!=Variant.Type.Dictionary){Log.Warn($"mapas/{mapa}.json: nao e um objeto");return;}d=v.AsGodotDictionary();}catch(System.Exception e){Log.Warn($"mapas/{mapa}.json: {e.Message}");return;}
 // Entries missing "celula" or "textura" are skipped. The cell is read from the first two elements
 // of "celula".
 if(d.TryGetValue("chao",out var o)&&o.VariantType==Variant.Type.Array)foreach(var g in o.AsGodotArray())if(g.VariantType==Variant.Type.Dictionary){var m=g.AsGodotDictionary();if(m.TryGetValue("celula",out var c)&&m.TryGetValue("textura",out var t)){var a=c.AsGodotArray();Chao[(a[0].AsInt32(),a[1].AsInt32())]=t.AsString();}}
 if(d.TryGetValue("andar",out var an)&&an.VariantType==Variant.Type.Array)foreach(var g in an.AsGodotArray())if(g.VariantType==Variant.Type.Dictionary){var m=g.AsGodotDictionary();if(m.TryGetValue("celula",out var c)&&m.TryGetValue("tipo",out var t)){var a=c.AsGodotArray();Andar[(a[0].AsInt32(),a[1].AsInt32())]=t.AsInt32();}}
 // Terrain, shadow and grass entries are [x, y, value] arrays. Entries with fewer than three
 // elements are skipped.
 if(d.TryGetValue("terreno",out var te)&&te.VariantType==Variant.Type.Array)foreach(var g in te.AsGodotArray())if(g.VariantType==Variant.Type.Array){var a=g.AsGodotArray();if(a.Count>=3)Terreno[(a[0].AsInt32(),a[1].AsInt32())]=a[2].AsSingle();}
 if(d.TryGetValue("sombra",out var so)&&so.VariantType==Variant.Type.Array)foreach(var g in so.AsGodotArray())if(g.VariantType==Variant.Type.Array){var a=g.AsGodotArray();if(a.Count>=3)Sombra[(a[0].AsInt32(),a[1].AsInt32())]=a[2].AsSingle();}
 if(d.TryGetValue("grama",out var gr)&&gr.VariantType==Variant.Type.Array)foreach(var g in gr.AsGodotArray())if(g.VariantType==Variant.Type.Array){var a=g.AsGodotArray();if(a.Count>=3)Grama[(a[0].AsInt32(),a[1].AsInt32())]=a[2].AsInt32();}
 // Integer and float values are both accepted, and any other type leaves the water level null.
 if(d.TryGetValue("agua",out var ag)&&(ag.VariantType==Variant.Type.Int||ag.VariantType==Variant.Type.Float))AguaNivel=ag.AsSingle();
 if(d.TryGetValue("ao_ar_livre",out var aa)&&aa.VariantType==Variant.Type.Bool)AoArLivre=aa.AsBool();
 if(d.TryGetValue("ceu",out var cu)&&cu.VariantType==Variant.Type.Bool)Ceu=cu.AsBool();
 // The factor is clamped to 0.1..2 and multiplied straight into the passed Rsw. For example,
 // "luz": 3 becomes 2 and doubles both diffuse and ambient light.
 if(d.TryGetValue("luz",out var lz)&&(lz.VariantType==Variant.Type.Int||lz.VariantType==Variant.Type.Float)){var lv=Mathf.Clamp(lz.AsSingle(),0.1f,2f);Luz=lv;rsw.LightDiffuse*=lv;rsw.LightAmbient*=lv;}
 // With fewer than four numbers the warning is logged and Area stays null, so nothing is clipped.
 if(d.TryGetValue("area",out var ar)&&ar.VariantType==Variant.Type.Array){var a=ar.AsGodotArray();if(a.Count>=4)Area=new[]{a[0].AsInt32(),a[1].AsInt32(),a[2].AsInt32(),a[3].AsInt32()};else Log.Warn("area: precisa de quatro numeros [x1, y1, x2, y2]");}
 // Corners are sorted with min/max, so an area of [10, 20, 5, 8] becomes X1=5, Y1=8, X2=10, Y2=20.
 // An unknown climate name is warned about and skipped, and ClimaZonas stays null unless at least
 // one zone is valid.
 if(d.TryGetValue("clima_zonas",out var cz)&&cz.VariantType==Variant.Type.Array){var l=new List<ZonaDeClima>();foreach(var g in cz.AsGodotArray())if(g.VariantType==Variant.Type.Dictionary){var m=g.AsGodotDictionary();if(m.TryGetValue("clima",out var cl)&&m.TryGetValue("area",out var ca)&&ca.VariantType==Variant.Type.Array){var a=ca.AsGodotArray();if(a.Count<4||!WeatherSystem.Names.TryGetValue(cl.AsString(),out var w))Log.Warn($"clima_zonas: zona invalida ({cl})");else l.Add(new ZonaDeClima(w,Mathf.Min(a[0].AsInt32(),a[2].AsInt32()),Mathf.Min(a[1].AsInt32(),a[3].AsInt32()),Mathf.Max(a[0].AsInt32(),a[2].AsInt32()),Mathf.Max(a[1].AsInt32(),a[3].AsInt32())));}}if(l.Count>0)ClimaZonas=l;}
 if(d.TryGetValue("acumula_neve",out var an2)&&an2.VariantType==Variant.Type.Bool)AcumulaNeve=an2.AsBool();
 if(d.TryGetValue("dia_noite",out var dn)&&dn.VariantType==Variant.Type.Bool)DiaNoite=dn.AsBool();
 if(d.TryGetValue("neblina_de",out var nd)&&nd.VariantType==Variant.Type.String&&nd.AsString().Length>0)NeblinaDe=nd.AsString();
 // Removal runs before addition. This way the "tirar" indices refer to the file's own model list,
 // and the Area clipping cannot remove models from "por".
 int n=Mexer(d,rsw,gnd),n3=Mexer(d,rsw,gnd,Glbs);if(n>0||n3>0)Log.Info($"Ajustes de {mapa}: {n} modelos tirados, {n3} postos");
}
/// <summary>
/// Gathers indices to remove from three sources into one set, so an index named more than once is
/// removed and counted once.
/// </summary>
static int Mexer(Godot.Collections.Dictionary d,Rsw rsw,Gnd gnd){var tira=new HashSet<int>();
 // A model position is turned into a cell by adding the map size. For example, with gnd.Width 100,
 // X = -40 gives cell 60. This is the inverse of the conversion used for "celula" when adding
 // models.
 if(Area!=null&&gnd!=null)for(int i=0;i<rsw.Models.Count;i++){var p=rsw.Models[i].Position;var x=(int)(p.X+gnd.Width);var y=(int)(p.Z+gnd.Height);if(x<Area[0]||y<Area[1]||x>Area[2]||y>Area[3])tira.Add(i);}
 if(d.TryGetValue("tirar",out var t)&&t.VariantType==Variant.Type.Array)foreach(var v in t.AsGodotArray())tira.Add(v.AsInt32());
 // The match is a case-insensitive substring of the disk path. Empty strings are skipped because
 // they would match every model.
 if(d.TryGetValue("tirar_arquivo",out var ta)&&ta.VariantType==Variant.Type.Array)foreach(var v in ta.AsGodotArray()){var arq=v.AsString();if(arq.Length==0)continue;for(int i=0;i<rsw.Models.Count;i++)if(FileNames.DiskPath(rsw.Models[i].File).Contains(arq,System.StringComparison.OrdinalIgnoreCase))tira.Add(i);}
 if(tira.Count==0)return 0;
 // The list is rebuilt rather than removed from in place, which keeps the surviving models in
 // their original order.
 var l=new List<Rsw.Model>(rsw.Models.Count-tira.Count);for(int i=0;i<rsw.Models.Count;i++)if(!tira.Contains(i))l.Add(rsw.Models[i]);
 rsw.Models.Clear();rsw.Models.AddRange(l);return tira.Count;}
/// <summary>A altura media do cubo do chao que cobre o ponto (x, y) em celulas do gat.</summary>
static float AlturaEm(Gnd gnd,float x,float y)
{var a=Mathf.Clamp((int)(x/2),0,gnd.Width-1);var b=Mathf.Clamp((int)(y/2),0,gnd.Height-1);
 var c=gnd.Cubes[a+b*gnd.Width];return(c.H1+c.H2+c.H3+c.H4)/4f;}
/// <summary>O quanto o terreno sobe ou desce num ponto do mapa, interpolado entre os pontos mexidos
/// vizinhos. Mapa sem terreno mexido da zero.</summary>
public static float DeltaAltura(float vx, float vy)
{
 if (Terreno.Count == 0) return 0f;
 var l = (int)System.Math.Floor((double)vx); var m = (int)System.Math.Floor((double)vy);
 var o = vx - l; var p = vy - m;
 var u = DeltaEm(l, m) + (DeltaEm(l + 1, m) - DeltaEm(l, m)) * o;
 var v = DeltaEm(l, m + 1) + (DeltaEm(l + 1, m + 1) - DeltaEm(l, m + 1)) * o;
 return u + (v - u) * p;
}
internal static float DeltaEm(int x,int y)=>Terreno.TryGetValue((x,y),out var d)?d:0f;
/// <summary>
/// Terrain points are in ground-cube corner units: cube (x, y) takes the deltas at its four corners
/// (x,y), (x+1,y), (x,y+1) and (x+1,y+1) into H1..H4. This pass has to finish before the wall pass,
/// which compares the adjusted heights.
/// </summary>
public static void AplicarTerreno(Gnd gnd,Gat gat){if(Terreno.Count==0||gnd==null)return;
 for(int y=0;y<gnd.Height;y++)for(int x=0;x<gnd.Width;x++){int i=x+y*gnd.Width;var c=gnd.Cubes[i];
 c.H1+=DeltaAltura(x,y);c.H2+=DeltaAltura(x+1,y);c.H3+=DeltaAltura(x,y+1);c.H4+=DeltaAltura(x+1,y+1);gnd.Cubes[i]=c;}
 // Onde um quadrado de chao tem vizinho bem mais alto e nenhuma parede entre os dois, a parede
 // passa a usar a mesma face do chao, para nao ficar um buraco no desnivel.
 for(int y=0;y<gnd.Height;y++)for(int x=0;x<gnd.Width;x++){var i=x+y*gnd.Width;var c=gnd.Cubes[i];
  // Cubes without a top tile get no filled walls.
  if(c.TileUp<0)continue;
  // Compares the neighbour's near edge (H1, H2) with this cube's far edge (H3, H4), using a
  // difference threshold of 0.35. An existing wall is never replaced.
  if(y+1<gnd.Height&&c.TileFront<0&&(gnd.Cubes[x+(y+1)*gnd.Width].H1-c.H3>0.35f||gnd.Cubes[x+(y+1)*gnd.Width].H2-c.H4>0.35f))c.TileFront=c.TileUp;
  if(x+1<gnd.Width&&c.TileRight<0&&(gnd.Cubes[x+1+y*gnd.Width].H1-c.H2>0.35f||gnd.Cubes[x+1+y*gnd.Width].H3-c.H4>0.35f))c.TileRight=c.TileUp;
  gnd.Cubes[i]=c;}
 // O gat tem o dobro da resolucao do chao: cada canto de celula recebe o mesmo deslocamento,
 // para que o chao andavel acompanhe o terreno mexido.
 if (gat != null)
 for(int y=0;y<gat.Height;y++)for(int x=0;x<gat.Width;x++){var i=(x+y*gat.Width)*4;
 gat.Heights[i]+=DeltaAltura(x*0.5f,y*0.5f);gat.Heights[i+1]+=DeltaAltura((x+1)*0.5f,y*0.5f);
 gat.Heights[i+2]+=DeltaAltura(x*0.5f,(y+1)*0.5f);gat.Heights[i+3]+=DeltaAltura((x+1)*0.5f,(y+1)*0.5f);}
 Log.Info($"Terreno mexido em {Terreno.Count} pontos");}
/// <summary>A sombra do chao: o lightmap do quadrado multiplicado pelo fator do ajuste. O lightmap
/// e compartilhado entre quadrados, entao cada quadrado que pede sombra passa a apontar para uma
/// copia propria no fim da tabela, com uma entrada nova de textura por pedido.</summary>
public static void AplicarSombra(Gnd gnd)
{
 if (Sombra.Count == 0 || gnd == null || gnd.LightmapData == null) return;
 // Each lightmap entry takes 4*por bytes. The whole block is copied, but only its first por bytes
 // are scaled.
 int por = gnd.LightmapPerCell; if (por <= 0) return;
 var luz = new List<byte>(gnd.LightmapData);
 var texturas = new List<Gnd.Tile>(gnd.Tiles);
 // New lightmap entries are numbered from LightmapCount onward, one for each shaded cell.
 int pos = gnd.LightmapCount;
 int onde = 0;
 foreach (var ((x, y), f) in Sombra)
 {
 if (x < 0 || y < 0 || x >= gnd.Width || y >= gnd.Height) continue;
 var c = gnd.Cubes[x + y * gnd.Width];
 if (c.TileUp < 0 || c.TileUp >= texturas.Count) continue;
 var t = texturas[c.TileUp];
 int ini = t.Light * 4 * por;
 // Tiles whose lightmap block falls outside the data are skipped.
 if (ini < 0 || ini + (4 * por) > gnd.LightmapData.Length) continue;
 // Copia o lightmap no fim (ele e compartilhado, nao da para mexer no lugar)
 for (int i = 0; i < (4 * por); i++) luz.Add(gnd.LightmapData[ini + i]);
 var propria = pos++;
 // This is the start of the block just appended, provided the data held exactly LightmapCount
 // blocks of 4*por bytes.
 var outra = propria * 4 * por;
 for (int i = 0; i < por; i++)
 {
 float m = luz[outra + i] * f;
 // The result is clamped to a byte. For example, with f=0.5, 200 becomes 100, and with f=2, 200
 // becomes 255.
 luz[outra + i] = (byte)System.Math.Clamp(m, 0f, 255f);
 }
 // O quadrado passa a apontar para a copia
 t.Light = propria;
 texturas.Add(t);
 // The cell now uses the new tile entry at the end of the table.
 c.TileUp = texturas.Count - 1;
 gnd.Cubes[x + y * gnd.Width] = c;
 onde++;
 }
 // Data, count and tiles are written back together at the end so they stay consistent with each
 // other.
 gnd.LightmapData = luz.ToArray();
 gnd.LightmapCount = pos;
 gnd.Tiles = texturas.ToArray();
 if (onde > 0) Log.Info($"Sombra mexida em {onde} quadrados");
}
/// <summary>Fecha as celulas andaveis fora da area do mapa e troca o tipo das celulas pedidas.</summary>
public static void AplicarAndar(Gat gat){
 // Only walkable cells outside Area are set to type 1. This runs before the "andar" overrides, so
 // a type given explicitly for a cell wins over the area closure.
 if(gat!=null&&Area!=null){int f=0;
  for(int y=0;y<gat.Height;y++)for(int x=0;x<gat.Width;x++)if((x<Area[0]||y<Area[1]||x>Area[2]||y>Area[3])&&gat.IsWalkable(x,y)){gat.Types[x+y*gat.Width]=1;f++;}
  if(f>0)Log.Info($"Area do mapa: {f} celulas fechadas fora de {Area[0]},{Area[1]} ate {Area[2]},{Area[3]}");}
 if(Andar.Count==0||gat==null)return;
 int n=0;
 // Cells outside the gat are ignored.
 foreach(var ((x,y),tipo) in Andar)if(x>=0&&y>=0&&x<gat.Width&&y<gat.Height){gat.Types[x+y*gat.Width]=tipo;n++;}
 if(n>0)Log.Info($"Andar mudado em {n} celulas");}
/// <summary>Pinta o chao das celulas pedidas com outra textura, numa entrada nova da tabela de tiles.</summary>
public static void AplicarChao(Gnd gnd){if(Chao.Count==0)return;
 var tiles=new List<Gnd.Tile>(gnd.Tiles);int n=0;
 foreach(var ((x,y),textura) in Chao){
  if(x<0||y<0||x>=gnd.Width||y>=gnd.Height)continue;
  var c=gnd.Cubes[x+y*gnd.Width];if(c.TileUp<0||c.TileUp>=tiles.Count)continue;
  // Texture names are compared without regard to case, and a name not found is appended to
  // Textures.
  int idx=gnd.Textures.FindIndex(nome=>string.Equals(nome,textura,System.StringComparison.OrdinalIgnoreCase));
  if(idx<0){gnd.Textures.Add(textura);idx=gnd.Textures.Count-1;}
  // Every painted cell gets its own new tile entry, even when several cells use the same texture,
  // so the table grows by one for each cell.
  var tile=tiles[c.TileUp];tile.Texture=idx;tiles.Add(tile);c.TileUp=tiles.Count-1;gnd.Cubes[x+y*gnd.Width]=c;n++;}
 gnd.Tiles=tiles.ToArray();
 if(n>0)Log.Info($"Chao pintado: {n} celulas");}
/// <summary>Monta os modelos 3D nossos (glTF) do mapa num no so.</summary>
public static Godot.Node3D MontarNossos3D(){
 var raiz=new Godot.Node3D{Name="Nossos3D"};
 // Files that fail to load are skipped, so the child count can be lower than Glbs.Count, which the
 // log reports.
 foreach(var g in Glbs){var n=Carregar3D(g.Arquivo);if(n==null)continue;Visual3D.UsarLuzDoMapa(n);
  // The inner node holds the 180-degree X flip. The wrapper carries position, yaw and uniform
  // scale, so the two transforms stay separate.
  var p=new Godot.Node3D{Name=g.Arquivo};p.AddChild(n);n.RotationDegrees=new Godot.Vector3(180,0,0);
  p.Position=g.Posicao;p.RotationDegrees=new Godot.Vector3(0,g.Giro,0);p.Scale=Godot.Vector3.One*g.Escala;raiz.AddChild(p);}
 if(Glbs.Count>0)Log.Info($"Modelos 3D nossos: {raiz.GetChildCount()} de {Glbs.Count}");
 return raiz;}
/// <summary>
/// Failed loads are cached as null, so a missing file warns once and is not read again. Callers
/// only receive duplicates, never the cached node itself.
/// </summary>
static readonly Dictionary<string,Godot.Node3D> Cache=new();
public static Godot.Node3D? Carregar3D(string arquivo){
 if(Cache.TryGetValue(arquivo,out var ja))return ja==null?null:(Godot.Node3D)ja.Duplicate();
 var c=Path.Combine(ClientConfig.Fora(PastaGlb),arquivo);Godot.Node3D? n=null;
 if(File.Exists(c)){var doc=new Godot.GltfDocument();var st=new Godot.GltfState();
  // Godot's glTF import with an animation bake rate of 30; any error code leaves n null.
  if(doc.AppendFromFile(c,st)==Godot.Error.Ok)n=doc.GenerateScene(st,30f,false) as Godot.Node3D;
  if(n==null)Log.Warn($"modelo 3D nao carregou: {arquivo}");}
 else Log.Warn($"modelo 3D nao encontrado: {c}");
 Cache[arquivo]=n;return n==null?null:(Godot.Node3D)n.Duplicate();}
/// <summary>Os arquivos GLB e glTF da pasta de modelos nossos, em ordem de nome.</summary>
public static List<string> Listar3D(){var l=new List<string>();var pasta=ClientConfig.Fora(PastaGlb);if(!Directory.Exists(pasta))return l;
 foreach(var f in Directory.GetFiles(pasta))if(f.EndsWith(".glb",System.StringComparison.OrdinalIgnoreCase)||f.EndsWith(".gltf",System.StringComparison.OrdinalIgnoreCase))l.Add(Path.GetFileName(f));
 l.Sort(System.StringComparer.OrdinalIgnoreCase);return l;}
/// <summary>
/// Adds the "por" entries and returns how many were added. The Glbs parameter hides the static
/// field, and Aplicar passes that field in.
/// </summary>
static int Mexer(Godot.Collections.Dictionary d,Rsw rsw,Gnd gnd,List<Nosso3D> Glbs){
 if(!d.TryGetValue("por",out var v)||v.VariantType!=Variant.Type.Array)return 0;
 int n=0;
 foreach(var g in v.AsGodotArray()){
 if(g.VariantType!=Variant.Type.Dictionary)continue;var m=g.AsGodotDictionary();
 if(!m.TryGetValue("arquivo",out var f)||f.AsString().Length==0)continue;
 // The prefix is stripped, so "glb:casa.glb" is stored as "casa.glb". Such entries are counted and
 // never become Rsw models.
 if(f.AsString().StartsWith(PrefixoGlb,System.StringComparison.OrdinalIgnoreCase)){var glb=new Nosso3D{Arquivo=f.AsString()[PrefixoGlb.Length..]};
  if(m.TryGetValue("celula",out var c)&&c.VariantType==Variant.Type.Array){var a=c.AsGodotArray();var x=a[0].AsSingle();var y=a[1].AsSingle();
    // glTF placements keep gat-cell coordinates with no map offset, and JSON y becomes Z. The
    // height is the third element, or the ground height when that is absent. Without "celula" the
    // placement stays at the origin.
    glb.Posicao=new Vector3(x,a.Count>2?a[2].AsSingle():AlturaEm(gnd,x,y),y);}
  // For arrays, only the second element is used as yaw and only the first as scale.
  if(m.TryGetValue("giro",out var gn))glb.Giro=gn.VariantType==Variant.Type.Array?gn.AsGodotArray()[1].AsSingle():gn.AsSingle();
  if(m.TryGetValue("escala",out var sc))glb.Escala=sc.VariantType==Variant.Type.Array?sc.AsGodotArray()[0].AsSingle():sc.AsSingle();
  Glbs.Add(glb);n++;continue;}
 var model=new Rsw.Model{Name="nosso",File=f.AsString(),Node="",Scale=EscalaNormal*Vector3.One,Rotation=Vector3.Zero};
 if(m.TryGetValue("celula",out var cel)&&cel.VariantType==Variant.Type.Array){var a=cel.AsGodotArray();var x=a[0].AsSingle();var y=a[1].AsSingle();
   // "celula" is shifted into model space by subtracting the map size, while "pos" is used as
   // given. An entry with neither is skipped and not counted.
   var alt=a.Count>2?a[2].AsSingle():AlturaEm(gnd,x,y);model.Position=new Vector3(x-gnd.Width,alt,y-gnd.Height);}
 else if(m.TryGetValue("pos",out var p)&&p.VariantType==Variant.Type.Array){var a=p.AsGodotArray();model.Position=new Vector3(a[0].AsSingle(),a[1].AsSingle(),a[2].AsSingle());}
 else continue;
 if(m.TryGetValue("giro",out var gi))model.Rotation=gi.VariantType==Variant.Type.Array?new Vector3(gi.AsGodotArray()[0].AsSingle(),gi.AsGodotArray()[1].AsSingle(),gi.AsGodotArray()[2].AsSingle()):new Vector3(0,gi.AsSingle(),0);
 // For example, an escala of 2 gives 0.4 on every axis.
 if(m.TryGetValue("escala",out var es))model.Scale=EscalaNormal*(es.VariantType==Variant.Type.Array?new Vector3(es.AsGodotArray()[0].AsSingle(),es.AsGodotArray()[1].AsSingle(),es.AsGodotArray()[2].AsSingle()):Vector3.One*es.AsSingle());
 rsw.Models.Add(model);n++;}
 return n;}
}
