/*
 * Builds the Godot mesh and shader material for a map's ground from a Gnd grid. Each cell can get
 * a top quad, a wall toward the next row and a wall toward the next column, with smoothed normals,
 * lightmap UVs and a per-vertex texture layer. Build also creates a texture array, a lightmap
 * atlas and a per-cell tile colour texture. While building the texture array it leaves an
 * EstadoChao in a thread-static slot, which PegarMontado must collect on the same thread. Usar
 * then makes that state the target for HD replacement textures arriving through MapasHd.Pronta.
 * Every material is also kept through a weak reference so AplicarCinza can update it later.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using EvneVik.Core;
using EvneVik.Formats;
using EvneVik.Resources;
using EvneVik.Render;

namespace EvneVik.World;

// Chão do mapa
public static class GroundBuilder
{
    // Refs fracas de todo ShaderMaterial de chão que criamos. MapaCinza atualiza o parâmetro em todos.
    private static readonly List<WeakReference<ShaderMaterial>> _materiais = new();

    // Estado do chão montado no Build (thread de trabalho), pego depois por PegarMontado.
    [ThreadStatic]
    private static EstadoChao _pronto;

    // Estado entregue por Usar: dono do Arr que a textura HD atualiza.
    private static EstadoChao _entregue;

    /// <summary>
    /// Arr is the ground texture array. Camadas maps each normalized texture path to every layer
    /// index where it was loaded, so one replacement image can refresh several layers.
    /// </summary>
    public sealed class EstadoChao { public Texture2DArray Arr;
        public readonly Dictionary<string, List<int>> Camadas = new();
    }

    /// <summary>
    /// Set on the first BuildTextureArray call so OnHdPronta is added to MapasHd.Pronta only once
    /// for all later maps.
    /// </summary>
    private static bool _hdInscrito;

    /// <summary>
    /// Side length of every texture layer: 512 when MapasHd is on, otherwise 256. It is read again
    /// on each call, so all layers built in one pass share the setting read at that time.
    /// </summary>
    private static int superficieMapa()
    {
        return GraphicsSettings.MapasHd ? 512 : 256;
    }

    /// <summary>
    /// Returns the instance and hands back the material through the out parameter, so callers can
    /// later pass it to PorCelulasAndaveis. It must run on the thread that will then call
    /// PegarMontado.
    /// </summary>
    public static MeshInstance3D Build(Gnd gnd, out ShaderMaterial material)
    {
        var buf = default(MeshBuffers);
        int w = gnd.Width,
            h = gnd.Height;

            // Primeiro, smooth normals
        Vector3[][] normals = CalculateNormals(gnd);

        // Grade das lightmaps: células 8x8 em colunas e linhas, textura em potência de 2
        buf.LightmapCols = Math.Max(1, (int)Math.Round(Math.Sqrt(gnd.LightmapCount)));
        buf.LightmapRows = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(gnd.LightmapCount)));
        // Each lightmap is 8 pixels wide. With 3 columns, 24 pixels rounds up to a 32-pixel
        // texture.
        buf.LightmapTexWidth = ComputeLightmapTextureSize(buf.LightmapCols * 8);
        buf.LightmapTexHeight = ComputeLightmapTextureSize(buf.LightmapRows * 8);

        // Constrói malha
        buf.Vertices = new List<Vector3>(w * h * 6);
        buf.Normals = new List<Vector3>(w * h * 6);
        buf.Uvs = new List<Vector2>(w * h * 6);
        buf.Uvs2 = new List<Vector2>(w * h * 6);
        buf.Custom = new List<float>(w * h * 24);

            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Cubes are stored row by row, so the cell at (x, y) is at x + y * w.
                    Gnd.Cube cube = gnd.Cubes[x + y * w];

                    // Chão
                    if (cube.TileUp >= 0 && cube.TileUp < gnd.Tiles.Length)
                    {
                        Gnd.Tile tile = gnd.Tiles[cube.TileUp];
                        Vector3[] n = normals[x + y * w];

                        ComputeLightmapUV(tile.Light, out float lu1, out float lu2, out float lv1, out float lv2, ref buf);
                        // Coordenadas de tile em espaço 0..1, normalizadas pelo tamanho do grid. O fragment shader faz o tiling
                        float texU1 = (x + 0.5f) / w;
                        float texV1 = (y + 0.5f) / h;
                        float texU2 = (x + 1.5f) / w;
                        float texV2 = (y + 1.5f) / h;

                        // Corners are H1 at (x, y), H2 at (x+1, y), H3 at (x, y+1) and H4 at (x+1,
                        // y+1), with each cell 2 units wide. The triangles are H1-H2-H4 and
                        // H4-H3-H1, and n[0..3] follow the same corner order.
                        AddVertex(x * 2, cube.H1, y * 2, n[0], tile.U1, tile.V1, lu1, lv1, texU1, texV1, tile.Texture, ref buf);
                        AddVertex((x + 1) * 2, cube.H2, y * 2, n[1], tile.U2, tile.V2, lu2, lv1, texU2, texV1, tile.Texture, ref buf);
                        AddVertex((x + 1) * 2, cube.H4, (y + 1) * 2, n[2], tile.U4, tile.V4, lu2, lv2, texU2, texV2, tile.Texture, ref buf);
                        AddVertex((x + 1) * 2, cube.H4, (y + 1) * 2, n[2], tile.U4, tile.V4, lu2, lv2, texU2, texV2, tile.Texture, ref buf);
                        AddVertex(x * 2, cube.H3, (y + 1) * 2, n[3], tile.U3, tile.V3, lu1, lv2, texU1, texV2, tile.Texture, ref buf);
                        AddVertex(x * 2, cube.H1, y * 2, n[0], tile.U1, tile.V1, lu1, lv1, texU1, texV1, tile.Texture, ref buf);
                    }

                    // Chão frontal
                    if (cube.TileFront >= 0 && cube.TileFront < gnd.Tiles.Length && y + 1 < h)
                    {
                        Gnd.Tile tile = gnd.Tiles[cube.TileFront];
                        Gnd.Cube next = gnd.Cubes[x + (y + 1) * w];
                        ComputeLightmapUV(tile.Light, out float lu1, out float lu2, out float lv1, out float lv2, ref buf);
                        Vector3 n = new(0, 0, 1); // Sem smooth aqui

                        AddVertex(x * 2, next.H1, (y + 1) * 2, n, tile.U3, tile.V3, lu1, lv2, 0f, 0f, tile.Texture, ref buf);
                        AddVertex((x + 1) * 2, cube.H4, (y + 1) * 2, n, tile.U2, tile.V2, lu2, lv1, 0f, 0f, tile.Texture, ref buf);
                        AddVertex((x + 1) * 2, next.H2, (y + 1) * 2, n, tile.U4, tile.V4, lu2, lv2, 0f, 0f, tile.Texture, ref buf);
                        AddVertex(x * 2, next.H1, (y + 1) * 2, n, tile.U3, tile.V3, lu1, lv2, 0f, 0f, tile.Texture, ref buf);
                        AddVertex((x + 1) * 2, cube.H4, (y + 1) * 2, n, tile.U2, tile.V2, lu2, lv1, 0f, 0f, tile.Texture, ref buf);
                        AddVertex(x * 2, cube.H3, (y + 1) * 2, n, tile.U1, tile.V1, lu1, lv1, 0f, 0f, tile.Texture, ref buf);
                    }

                    // Chão direito
                    if (cube.TileRight >= 0 && cube.TileRight < gnd.Tiles.Length && x + 1 < w)
                    {
                        Gnd.Tile tile = gnd.Tiles[cube.TileRight];
                        Gnd.Cube next = gnd.Cubes[x + 1 + y * w];
                        ComputeLightmapUV(tile.Light, out float lu1, out float lu2, out float lv1, out float lv2, ref buf);
                        Vector3 n = new(1, 0, 0); // Sem smooth aqui

                        AddVertex((x + 1) * 2, cube.H2, y * 2, n, tile.U2, tile.V2, lu2, lv1, 0f, 0f, tile.Texture, ref buf);
                        AddVertex((x + 1) * 2, cube.H4, (y + 1) * 2, n, tile.U1, tile.V1, lu1, lv1, 0f, 0f, tile.Texture, ref buf);
                        AddVertex((x + 1) * 2, next.H1, y * 2, n, tile.U4, tile.V4, lu2, lv2, 0f, 0f, tile.Texture, ref buf);
                        AddVertex((x + 1) * 2, next.H1, y * 2, n, tile.U4, tile.V4, lu2, lv2, 0f, 0f, tile.Texture, ref buf);
                        AddVertex((x + 1) * 2, next.H3, (y + 1) * 2, n, tile.U3, tile.V3, lu1, lv2, 0f, 0f, tile.Texture, ref buf);
                        AddVertex((x + 1) * 2, cube.H4, (y + 1) * 2, n, tile.U1, tile.V1, lu1, lv1, 0f, 0f, tile.Texture, ref buf);
                    }
                }
            }

        // The surface array needs one slot per ArrayType, and slots that are not filled stay
        // empty.
        var arr = new Godot.Collections.Array();
        arr.Resize((int)Godot.Mesh.ArrayType.Max);
        arr[(int)Godot.Mesh.ArrayType.Vertex] = buf.Vertices.ToArray();
        arr[(int)Godot.Mesh.ArrayType.Normal] = buf.Normals.ToArray();
        arr[(int)Godot.Mesh.ArrayType.TexUV] = buf.Uvs.ToArray();
        arr[(int)Godot.Mesh.ArrayType.TexUV2] = buf.Uvs2.ToArray();
        arr[(int)Godot.Mesh.ArrayType.Custom0] = buf.Custom.ToArray();

        var mesh = new ArrayMesh();

            // A map with no faces gets a mesh with no surface. The surface count check before
            // SurfaceSetMaterial relies on this.
            if (buf.Vertices.Count > 0)
            {
                // Custom0 em RGBA float: (texU, texV, textura, 0)
                const Godot.Mesh.ArrayFormat arrayFormat = (Godot.Mesh.ArrayFormat)((int)Godot.Mesh.ArrayCustomFormat.RgbaFloat
                                               << (int)Godot.Mesh.ArrayFormat.FormatCustom0Shift);
                mesh.AddSurfaceFromArrays(Godot.Mesh.PrimitiveType.Triangles, arr, null, null, arrayFormat);
            }

            // Material hardware lightmap com shader
            material = new ShaderMaterial
            {
                Shader = GD.Load<Shader>("res://shaders/ground.gdshader")
            };
            // Besides returning the array, this call stores the EstadoChao in _pronto for
            // PegarMontado.
            material.SetShaderParameter(SN.De("textures"), BuildTextureArray(gnd));
            // The column count is passed as the row width, so the atlas is laid out in the same
            // order that ComputeLightmapUV reads it.
            material.SetShaderParameter(SN.De("lightmap"), BuildTextureArray(gnd, buf.LightmapCols, buf.LightmapTexWidth, buf.LightmapTexHeight));
            material.SetShaderParameter(SN.De("tile_color"), BuildTileColorTexture(gnd));
            material.SetShaderParameter(SN.De("gray_mode"), GraphicsSettings.MapaCinza);
            // The list is locked because Build and AplicarCinza can run on different threads. Weak
            // references let collected materials drop out instead of being kept alive by the list.
            lock (_materiais)
                _materiais.Add(new WeakReference<ShaderMaterial>(material));
            if (mesh.GetSurfaceCount() > 0)
                mesh.SurfaceSetMaterial(0, material);

            // Faz instância da malha
            var instance = new MeshInstance3D
            {
                Mesh = mesh,
                Name = "Ground",
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
            };

            return instance;
    }

    // MapaCinza mudou: refaz o parâmetro em todo material de chão ainda vivo, podando as refs mortas.
    public static void AplicarCinza()
    {
        lock (_materiais)
        {
            // Removes entries whose target was collected or whose Godot object was freed, before
            // the remaining ones are updated.
            _materiais.RemoveAll(r => !r.TryGetTarget(out var m) || !GodotObject.IsInstanceValid(m));
            foreach (var r in _materiais)
            {
                if (r.TryGetTarget(out var m))
                    m.SetShaderParameter(SN.De("gray_mode"), GraphicsSettings.MapaCinza);
            }
        }
    }

    // Passa ao shader do chão o mapa de células andáveis do GAT.
    public static void PorCelulasAndaveis(ShaderMaterial material, Gat gat)
    {
        if (material == null || gat == null) return;
        // Builds one byte per GAT cell: 255 if walkable, 0 if not, stored row by row as an R8
        // image. The GAT size is sent separately because it can differ from the ground grid.
        var piso = new byte[gat.Width * gat.Height];
        for (int y = 0; y < gat.Height; y++)
            for (int x = 0; x < gat.Width; x++)
                piso[x + y * gat.Width] = gat.IsWalkable(x, y) ? (byte)255 : (byte)0;
        material.SetShaderParameter(SN.De("walk_map"),
            ImageTexture.CreateFromImage(Image.CreateFromData(gat.Width, gat.Height, false,
                Image.Format.R8, piso)));
        material.SetShaderParameter(SN.De("walk_size"), new Vector2(gat.Width, gat.Height));
    }

    // Pega e limpa.
    public static EstadoChao PegarMontado()
    {
        // Take-and-clear: a second call, or a call on a thread other than the one that ran Build,
        // returns null.
        var e = _pronto;
        _pronto = null;
        return e;
    }

    // Guarda o estado cujo Arr a textura HD atualiza.
    public static void Usar(EstadoChao e)
    {
        // Only one state is kept at a time. After another state is set, HD images no longer reach
        // the previous array.
        _entregue = e;
    }

    /// <summary>
    /// The name must match a key normalized by GrfArchive.NormalizePath in BuildTextureArray,
    /// otherwise the image is ignored. It also does nothing if no state was set or the array was
    /// freed.
    /// </summary>
    private static void OnHdPronta(string nome, Godot.Image img)
    {
        // Textura HD pronta: atualiza as camadas que usam esse caminho no Arr entregue.
        var e = _entregue;
        var arr = e?.Arr;
        if (arr == null || !GodotObject.IsInstanceValid(arr)
            || !e.Camadas.TryGetValue(nome, out var camadas))
            return;
        // The image goes through the same steps as the layers in BuildTextureArray, so the
        // replacement matches their size, format, mipmaps and compression.
        var redim = ReduzirParaArray(img);
        foreach (int camada in camadas)
            arr.UpdateLayer(redim, camada);
    }

    private static Godot.Image ReduzirParaArray(Godot.Image origem)
    {
        // Works on a copy so the caller's image is left unchanged. It is decompressed first
        // because Resize and Convert need an uncompressed image.
        var img = (Godot.Image)origem.Duplicate();
        if (img.IsCompressed())
            img.Decompress();
        if (img.GetWidth() != superficieMapa() || img.GetHeight() != superficieMapa())
            img.Resize(superficieMapa(), superficieMapa(), Godot.Image.Interpolation.Bilinear);
        if (img.GetFormat() != Godot.Image.Format.Rgba8)
            img.Convert(Godot.Image.Format.Rgba8);
        img.GenerateMipmaps(false);
        // Comprime por último, depois dos resize e Convert acima.
        if (GraphicsSettings.CompressTextures)
            img.Compress(Godot.Image.CompressMode.S3Tc, Godot.Image.CompressSource.Srgb);
        return img;
    }

    // Texture2DArray com uma camada por textura do chão.
    private static Texture2DArray BuildTextureArray(Gnd gnd)
    {
        var images = new Godot.Collections.Array<Godot.Image>();

        // Quais camadas a HD (#558) sobrescreve depois, por caminho: uma textura pode estar em mais de uma camada (#592).
        var arr = new EstadoChao();
        // Inscreve uma vez só.
        if (!_hdInscrito)
        {
            _hdInscrito = true;
            MapasHd.Pronta += OnHdPronta;
        }

        // The layer index is the position in gnd.Textures, the same order in which images are
        // added below. A file listed at positions 2 and 5 maps to [2, 5].
        for (int i = 0; i < gnd.Textures.Count; i++)
        {
            var nome = EvneVik.Resources.GrfArchive.NormalizePath("data\\texture\\" + gnd.Textures[i]);
            if (!arr.Camadas.TryGetValue(nome, out var lista))
                arr.Camadas[nome] = lista = new List<int>();
            lista.Add(i);
        }

        // Carregamento paralelo: aquece o cache do ResourceCache, e o acesso abaixo pesca do cache quente.
        Parallel.ForEach(gnd.Textures, Carga.Opcoes, nome =>
        {
            EvneVik.Resources.ResourceCache.GetImage("data\\texture\\" + nome);
        });

        foreach (var name in gnd.Textures)
        {
            var diskImg = EvneVik.Resources.ResourceCache.GetImage("data\\texture\\" + name);
            Godot.Image img;
            // A missing file becomes a mid-grey layer instead of being skipped, so the layer count
            // and the tile texture indices stay aligned with gnd.Textures.
            if (diskImg == null)
            {
                EvneVik.Core.Log.Warn($"Textura de chao nao carregou: {name}");
                img = Godot.Image.CreateEmpty(superficieMapa(), superficieMapa(), false, Godot.Image.Format.Rgba8);
                img.Fill(new Godot.Color(0.5f, 0.5f, 0.5f, 1f));
            }
            else
            {
                // Copied so that resizing and converting do not change the image held by the
                // cache.
                img = (Godot.Image)diskImg.Duplicate();
                if (img.GetWidth() != superficieMapa() || img.GetHeight() != superficieMapa())
                    img.Resize(superficieMapa(), superficieMapa(), Godot.Image.Interpolation.Bilinear);
                if (img.GetFormat() != Godot.Image.Format.Rgba8)
                    img.Convert(Godot.Image.Format.Rgba8);
            }
            img.GenerateMipmaps(false);
            // Comprime por último, depois dos resize e Convert acima.
            if (GraphicsSettings.CompressTextures)
                img.Compress(Godot.Image.CompressMode.S3Tc, Godot.Image.CompressSource.Srgb);
            images.Add(img);
        }

        // Sem texturas. Placeholder vazio
        if (images.Count == 0)
        {
            var img = Godot.Image.CreateEmpty(superficieMapa(), superficieMapa(), true, Godot.Image.Format.Rgba8);
            if (GraphicsSettings.CompressTextures)
                img.Compress(Godot.Image.CompressMode.S3Tc, Godot.Image.CompressSource.Srgb);
            images.Add(img);
        }

        var texArray = new Texture2DArray();
        texArray.CreateFromImages(images);
        arr.Arr = texArray;
        // Stored in the thread-static slot, so only the thread that ran Build can take it back
        // through PegarMontado.
        _pronto = arr;
        return texArray;
    }

    // Cria textura do lightmap direto
    private static ImageTexture BuildTextureArray(Gnd gnd, int size, int width, int height)
    {
            // Cria textura RGBA
            var pixels = new byte[width * height * 4];
        const int cellSize = 8;

            int lightmapPerCell = gnd.LightmapPerCell;
        var lightmapData = gnd.LightmapData;

        // Processa cada célula de lightmap
        for (int lightmapNum = 0; lightmapNum < gnd.LightmapCount; lightmapNum++)
            {
            int colorOffset = lightmapNum * 4 * lightmapPerCell;
            // Lightmap 5 with size 3 lands at column 2, row 1, so its block starts at pixel (16,
            // 8).
            int cellX = (lightmapNum % size) * cellSize;
            int cellY = (lightmapNum / size) * cellSize;

                for (int z = 0; z < cellSize; z++)
                {
                    for (int x = 0; x < cellSize; x++)
                    {
                    int dst = ((cellX + x) + (cellY + z) * width) * 4;
                    int srcColor = colorOffset + lightmapPerCell + (x + z * cellSize) * 3;

                    // Writes that would fall outside the atlas or past the end of the lightmap
                    // data are skipped, so short data leaves zero texels.
                    if (dst + 3 < pixels.Length && srcColor + 2 < lightmapData.Length)
                        {
                            pixels[dst] = lightmapData[srcColor]; // R
                            pixels[dst + 1] = lightmapData[srcColor + 1]; // G
                            pixels[dst + 2] = lightmapData[srcColor + 2]; // B
                        pixels[dst + 3] = lightmapData[colorOffset + (x + z * cellSize)]; // A (escuridão)
                        }
                    }
                }
            }

            var image = Godot.Image.CreateFromData(width, height, false, Godot.Image.Format.Rgba8, pixels);
            return ImageTexture.CreateFromImage(image);
    }

    // Cria textura de cor dos tiles de cima
        private static ImageTexture BuildTileColorTexture(Gnd gnd)
    {
        // One texel per cell, holding the colour of its top tile. Cells without a top face become
        // opaque white.
        int width = gnd.Width;
        int height = gnd.Height;
        var pixels = new byte[width * height * 4];

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    Gnd.Cube cube = gnd.Cubes[x + y * width];
                int idx = (x + y * width) * 4;

                    if (cube.TileUp >= 0 && cube.TileUp < gnd.Tiles.Length)
                    {
                        Gnd.Tile tile = gnd.Tiles[cube.TileUp];
                        // Normaliza pelo componente maior pra escuro ficar escuro.
                        int maxVal = Math.Max(tile.R, Math.Max(tile.G, tile.B));
                        if (maxVal == 0) maxVal = 255;
                        pixels[idx] = (byte)((tile.R * 255) / maxVal);
                        pixels[idx + 1] = (byte)((tile.G * 255) / maxVal);
                        pixels[idx + 2] = (byte)((tile.B * 255) / maxVal);
                        pixels[idx + 3] = tile.A; // A
                    }
                    else
                    {
                        pixels[idx] = pixels[idx + 1] = pixels[idx + 2] = pixels[idx + 3] = 255;
                    }
                }
            }

            var image = Godot.Image.CreateFromData(width, height, false, Godot.Image.Format.Rgba8, pixels);
            return ImageTexture.CreateFromImage(image);
    }

    // Smooth normals
    private static Vector3[][] CalculateNormals(Gnd gnd)
    {
        int w = gnd.Width;
        int h = gnd.Height;
        var helper = new NormalBufferHelper { Width = w, Height = h, Normals = new Vector3[w * h] };
        var normals = helper.Normals;

            // Primeiro, normais de superfície pra cada tile
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    Gnd.Cube cube = gnd.Cubes[x + y * w];
                    // Only the lower bound is checked here. Cells without a top face keep a zero
                    // face normal, so they add nothing to their neighbours' sums.
                    if (cube.TileUp >= 0)
                    {
                        // Vértices do tile
                        var v0 = new Vector3(x * 2, cube.H1, y * 2);
                        var v1 = new Vector3((x + 1) * 2, cube.H2, y * 2);
                        var v2 = new Vector3((x + 1) * 2, cube.H4, (y + 1) * 2);
                        var v3 = new Vector3(x * 2, cube.H3, (y + 1) * 2);

                        // Duas normais de face
                        var n0 = (v2 - v1).Cross(v0 - v1);
                        var n1 = (v0 - v3).Cross(v2 - v3);

                    normals[x + y * w] = (n0 + n1).Normalized();
                    }
                }
            }

            // Soma e faz média das normais dos tiles vizinhos
            var result = new Vector3[w * h][];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Each corner adds the normals of the up to four cells that touch it, and
                    // cells outside the grid contribute zero. Normalizing in Sanitize makes
                    // dividing by the count unnecessary.
                    var n = GetNormalSafe(x, y, ref helper);
                result[x + y * w] = new Vector3[]
                {
                    Sanitize(n + GetNormalSafe(x - 1, y, ref helper) + GetNormalSafe(x - 1, y - 1, ref helper) + GetNormalSafe(x, y - 1, ref helper)),
                    Sanitize(n + GetNormalSafe(x + 1, y, ref helper) + GetNormalSafe(x + 1, y - 1, ref helper) + GetNormalSafe(x, y - 1, ref helper)),
                    Sanitize(n + GetNormalSafe(x + 1, y, ref helper) + GetNormalSafe(x + 1, y + 1, ref helper) + GetNormalSafe(x, y + 1, ref helper)),
                    Sanitize(n + GetNormalSafe(x - 1, y, ref helper) + GetNormalSafe(x - 1, y + 1, ref helper) + GetNormalSafe(x, y + 1, ref helper))
                };
                }
            }

            return result;
    }

    /// <summary>
    /// Smallest power of two not below the input, which is a pixel width: 24 gives 32, and 0 or 1
    /// gives 1.
    /// </summary>
    private static int ComputeLightmapTextureSize(int lightmapCount)
    {
            int size = 1;
            while (size < lightmapCount) size <<= 1;
            return size;
    }

    private static void ComputeLightmapUV(int lightmapIndex,
                                              out float u1, out float u2,
                                              out float v1, out float v2,
                                              ref MeshBuffers buf)
    {
            // A negative tile light index is clamped to lightmap 0. The factors reduce to (column
            // * 8 + 1) / width and (column * 8 + 7) / width, keeping one texel inside each 8-texel
            // cell. For example, index 4 with 3 columns and a 32-pixel width gives u from 9/32 to
            // 15/32.
            int idx = Math.Max(lightmapIndex, 0);
        int cols = buf.LightmapCols;
        int rows = buf.LightmapRows;
        u1 = ((idx % cols) + 0.125f) / cols * (cols * 8f / buf.LightmapTexWidth);
        u2 = ((idx % cols) + 0.875f) / cols * (cols * 8f / buf.LightmapTexWidth);
        v1 = ((idx / cols) + 0.125f) / rows * (rows * 8f / buf.LightmapTexHeight);
        v2 = ((idx / cols) + 0.875f) / rows * (rows * 8f / buf.LightmapTexHeight);
    }

    private static void AddVertex(float px, float py, float pz,
                                    Vector3 n,
                                    float u1, float v1, float lu, float lv,
                                    float texU, float texV,
                                    int textureId,
                                    ref MeshBuffers buf)
    {
            // The five lists stay parallel: Custom always holds exactly four floats per vertex,
            // and the texture id is stored as a float.
            buf.Vertices.Add(new Vector3(px, py, pz));
            buf.Normals.Add(n);
            buf.Uvs.Add(new Vector2(u1, v1));
            buf.Uvs2.Add(new Vector2(lu, lv));
            buf.Custom.Add(texU);
            buf.Custom.Add(texV);
            buf.Custom.Add(textureId);
            buf.Custom.Add(0f);
    }

    private static Vector3 GetNormalSafe(int x, int y, ref NormalBufferHelper helper)
    {
        // Cells outside the grid count as a zero normal, so border corners average fewer cells.
        if (x < 0 || y < 0 || x >= helper.Width || y >= helper.Height)
            return Vector3.Zero;
        return helper.Normals[x + y * helper.Width];
    }

    private struct MeshBuffers
    {
            public int LightmapCols;
            public int LightmapTexWidth;
            public int LightmapRows;
            public int LightmapTexHeight;
            public List<Vector3> Vertices;
            public List<Vector3> Normals;
            public List<Vector2> Uvs;
            public List<Vector2> Uvs2;
            public List<float> Custom;
    }

    private struct NormalBufferHelper
    {
            public int Width;
            public int Height;
            public Vector3[] Normals;
    }

    // Padrão mínimo se a normal fica zero ou NaN
    internal static Vector3 Sanitize(Vector3 v)
    {
            // A NaN length fails the comparison, so NaN and near-zero sums both fall back to
            // straight down.
            if (v.LengthSquared() > 1e-12f) return v.Normalized();
            return new Vector3(0, -1, 0);
    }
}
