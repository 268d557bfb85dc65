/*
 * Keeps each entity's ground shadow, ground-light tint, vertical placement and screen overlays in
 * step with the 3D world. AtualizarSombra picks either a sprite-shaped shadow or a round blob
 * tilted to the terrain, and dims both by the map's cycle strength and by depth below water.
 * AtualizarLuzDoChao eases a tint toward the map's ground light before pushing it to the sprite.
 * UpdateNameScreen projects the entity through the camera on each call and stacks health bars,
 * balloon, cast bar, quest mark and name; the bars' height pushes the name down. Overlay controls
 * are created lazily under NameLayer and freed on tree exit.
 */
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.UI;
using EvneVik.World;
using System;

namespace EvneVik.Game;

public partial class Entity : Node3D
{
    private void AtualizarSombra()
    {
        // True when Corpo3D is set and still a live Godot object; the shadow then skips the
        // sprite-shaped path and sizes the blob from that body's radius.
        bool semSprite = Corpo3D != null && GodotObject.IsInstanceValid(Corpo3D);
        // Any existing shadow is hidden rather than freed, so it can be shown again once the
        // sprite or map becomes available.
        if (Sprite == null || (!Sprite.HasBody && !semSprite) || _mapa == null)
        {
            if (_shadow != null)
            {
                _shadow.Visible = false;
            }
            return;
        }
        float tamanho = 0.5f;
        if (_shadow == null)
        {
            // The plane and the blob material are built once and shared; the 2x2 plane is later
            // scaled by the transform basis to the real radius.
            _malhaDaSombra ??= new PlaneMesh { Size = new Vector2(2f, 2f) };
            _materialDaSombraRedonda ??= new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/shadow_blob.gdshader") };
            // Layers 1u << 1 sets only bit 1, render layer 2. Casting is off so the shadow quad
            // throws no real shadow of its own.
            _shadow = new MeshInstance3D { Mesh = _malhaDaSombra, MaterialOverride = _materialDaSombraRedonda, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Layers = 1u << 1, Name = "GroundShadow" };
            AddChild(_shadow, false, 0);
        }
        // The sprite-shaped shadow needs no Corpo3D, the drawn-shadow setting on, and a shadow
        // texture on the sprite; otherwise the blob path below runs.
        if (!semSprite && GraphicsSettings.SombraDesenhada && Sprite.SombraTex != null)
        {
            _shadowSpriteMat ??= new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/shadow_sprite.gdshader") };
            if (_shadow.MaterialOverride != _shadowSpriteMat)
            {
                _shadow.MaterialOverride = _shadowSpriteMat;
            }
            // Resets any tilt and scale left by the blob path, since the shader places this shadow
            // itself.
            _shadow.Transform = Transform3D.Identity;
            _shadow.Visible = true;
            // Example: alpha 1 and cycle strength 0.5 give 0.8 × 1 × 0.5 = 0.4.
            float forca = 0.8f * Mathf.Clamp(Sprite.Alpha, 0f, 1f) * _mapa.ForcaSombraCiclo;
            if (_mapa.WaterY is float agua)
            {
                // Fades under water: at the water level the factor is 1, 0.3 below it is 0.5, and
                // 0.6 or more below it is 0.
                forca *= Mathf.Clamp((GlobalPosition.Y - agua) / 0.6f + 1f, 0f, 1f);
            }
            AplicarShader(_shadowSpriteMat, Sprite.SombraTex, Sprite.SombraTam, Sprite.SombraPos, forca);
            if (forca <= 0.001f)
            {
                _shadow.Visible = false;
            }
            // The head shadow is shown only while the body shadow is visible, so a near-zero
            // strength hides both.
            if (Sprite.SombraCabecaTex != null && _shadow.Visible)
            {
                if (_shadowCabeca == null)
                {
                    // The head gets its own material so its texture and size parameters don't
                    // overwrite the body shadow's; it shares the mesh and strength.
                    _shadowCabecaMat = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/shadow_sprite.gdshader") };
                    _shadowCabeca = new MeshInstance3D { Mesh = _malhaDaSombra, MaterialOverride = _shadowCabecaMat, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Layers = 1u << 1, Name = "GroundShadowHead" };
                    AddChild(_shadowCabeca, false, 0);
                }
                _shadowCabeca.Visible = true;
                AplicarShader(_shadowCabecaMat, Sprite.SombraCabecaTex, Sprite.SombraCabecaTam, Sprite.SombraCabecaPos, forca);
            }
            else if (_shadowCabeca != null)
            {
                _shadowCabeca.Visible = false;
            }
            return;
        }
        // Blob path: hides the head shadow and restores the round material in case the sprite path
        // swapped it earlier.
        if (_shadowCabeca != null)
        {
            _shadowCabeca.Visible = false;
        }
        if (_shadow.MaterialOverride != _materialDaSombraRedonda)
        {
            _shadow.MaterialOverride = _materialDaSombraRedonda;
        }
        // A negative _shadowR means the radius is not yet measured. Example: a body extent of 1.0
        // gives 1.15, inside the 0.7 to 2.6 range.
        if (_shadowR < 0f)
        {
            _shadowR = semSprite ? Mathf.Clamp(Corpo3D!.Raio, 0.6f, 6f) : Mathf.Clamp(Sprite.BodyExtent().Item2 * 1.15f, 0.7f, 2.6f);
        }
        tamanho = _shadowR;
        // Samples terrain height half a unit either side of the cell centre along x and z to get
        // the local slope.
        float x = CellX + 0.5f, z = CellY + 0.5f;
        float dx = _mapa.HeightAt(x + 0.5f, z) - _mapa.HeightAt(x - 0.5f, z);
        float dz = _mapa.HeightAt(x, z + 0.5f) - _mapa.HeightAt(x, z - 0.5f);
        // u and f are the slope tangents; f × u works out to (-dx, 1, -dz), an upward normal that
        // is (0, 1, 0) on flat ground. The basis stretches the quad into an ellipse, radius along
        // x and 0.72 radius along z, lowered 0.2.
        Vector3 u = new Vector3(1f, dx, 0f).Normalized(), f = new Vector3(0f, dz, 1f).Normalized();
        Vector3 r = f.Cross(u).Normalized();
        _shadow.Transform = new Transform3D(new Basis(u * tamanho, r, f * tamanho * 0.72f), new Vector3(0f, -0.2f, 0f));
        _shadow.Visible = true;
        // The blob is darker for a Corpo3D body (0.6) than for a sprite (0.42).
        float intensidade = (semSprite ? 0.6f : 0.42f) * Mathf.Clamp(Sprite.Alpha, 0f, 1f) * _mapa.ForcaSombraCiclo;
        if (_mapa.WaterY is float agua2)
        {
            intensidade *= Mathf.Clamp((GlobalPosition.Y - agua2) / 0.6f + 1f, 0f, 1f);
        }
        if (intensidade <= 0.001f)
        {
            _shadow.Visible = false;
            return;
        }
        // _shadowStrength caches the last value sent, so the per-instance shader parameter is set
        // only when it changes.
        if (!Mathf.IsEqualApprox(intensidade, _shadowStrength))
        {
            _shadowStrength = intensidade;
            _shadow.SetInstanceShaderParameter(SN.De("strength"), intensidade);
        }
    }

    private void AtualizarLuzDoChao(float delta)
    {
        if (Sprite == null)
        {
            return;
        }
        // Without the setting or a map the target is white, so the sprite is left untinted.
        Vector3 alvo = GraphicsSettings.LuzDoChaoNosPersonagens && _mapa != null ? _mapa.LuzDoChaoEm(CellX, CellY) : Vector3.One;
        if (_mapa?.WaterY is float agua)
        {
            // Personagens escurecem e ficam azulados dentro d'água.
            if (_mapa.Gat != null && !_mapa.Gat.IsWalkable(Mathf.FloorToInt(CellX), Mathf.FloorToInt(CellY)))
            {
                // Ramps over 1.5 units of depth: 0.75 below the water gives 0.5, a blend of 0.425
                // toward the blue-grey color.
                float fator = Mathf.Clamp((agua - GlobalPosition.Y) / 1.5f, 0f, 1f);
                if (fator > 0f)
                {
                    alvo *= Vector3.One.Lerp(new Vector3(0.36f, 0.64f, 0.8f), 0.85f * fator);
                }
            }
        }
        // Frame-rate independent easing: at 60 fps each step covers about 12.5% of the gap. The
        // first call snaps straight to the target.
        _luzDoChao = _luzIniciada ? _luzDoChao.Lerp(alvo, 1f - Mathf.Exp(-delta * 8f)) : alvo;
        _luzIniciada = true;
        // Quantiza em degraus de 1/128 para o sprite só ser atualizado quando a mudança é visível.
        Vector3 deg = (_luzDoChao * 128f).Round() / 128f;
        if (deg != Sprite.LuzDoChao)
        {
            Sprite.LuzDoChao = deg;
        }
    }

    private void FixarChao()
    {
        if (_mapa == null)
        {
            return;
        }
        // Nado is added to the cell position before the map converts it to a world position.
        float cx = CellX + Nado.X, cy = CellY + Nado.Y;
        Vector3 pos = _mapa.RoPosition(cx, cy);
        if (Kind == EntityKind.Npc || Kind == EntityKind.NpcEvent)
        {
            // For NPCs on a non-walkable cell whose height is above the negated WaterY, Y is
            // capped at half a unit above that level.
            if (_mapa.WaterY is float y && pos.Y > -y && !_mapa.Gat.IsWalkable((int)cx, (int)cy))
            {
                pos.Y = Mathf.Min(pos.Y, -y + 0.5f);
            }
        }
        Position = pos;
    }

    /// <summary>Começa a barra de cast acima do personagem. <paramref name="seconds"/> é a duração total.</summary>
    public void StartCast(float seconds)
    {
        // Without a NameLayer the cast is ignored, with no bar created.
        if (NameLayer == null)
        {
            return;
        }
        // The bar is created once and reused; Begin restarts it with the new duration.
        if (_castBar == null)
        {
            _castBar = new();
            NameLayer.AddChild(_castBar);
        }
        _castBar.Begin(seconds);
    }
    /// <summary>Fecha a barra de cast (se houver).</summary>
    public void StopCast() => _castBar?.End();

    /// <summary>Posiciona na tela as barras, o balão de fala, a barra de cast, a marca de missão e o nome/guilda acima do personagem.</summary>
    public void UpdateNameScreen(Camera3D cam)
    {
        float barsTop = 0f;
        Alturas.Conferir();
        // Without a sprite the bars sit at a default of 1.6 cells and no offset below.
        float barrasAltura = Sprite?.AlturaCelulas ?? 1.6f;
        float splatsAltura = Sprite?.AbaixoCelulas ?? 0f;
        // Jogadores usam as alturas medidas enquanto parados; NPCs mantêm a maior altura já vista.
        if (IsPlayerLike && Sprite != null)
        {
            // MovimentoAtual 0 records the standing heights; while moving the last standing values
            // are reused, if any were recorded.
            if (Sprite.MovimentoAtual == 0)
            {
                _alturaEmPe = barrasAltura;
                _baixoEmPe = splatsAltura;
            }
            else if (_alturaEmPe > 0f)
            {
                barrasAltura = _alturaEmPe;
                splatsAltura = _baixoEmPe;
            }
        }
        else if ((Kind == EntityKind.Npc || Kind == EntityKind.NpcEvent) && Sprite != null)
        {
            // _baixoNpc starts as NaN, so the first reading is taken as is and later ones can only
            // raise it.
            _baixoNpc = float.IsNaN(_baixoNpc) ? splatsAltura : Mathf.Max(_baixoNpc, splatsAltura);
            splatsAltura = _baixoNpc;
        }
        float above = splatsAltura + Alturas.BarraDeVida;
        // The anchor lies below the entity along the camera's up axis; the same pos later places
        // the name.
        Vector2 pos = cam.UnprojectPosition(GlobalPosition - CameraUp(cam) * above);
        (float Hp, float Sp, bool MostraSp)? barras = BarsProvider?.Invoke();
        // Monstro mostra o próprio nível de vida sempre que não estiver com vida cheia.
        bool barraDeMonstro = barras == null && Kind == EntityKind.Monster && !IsDead && MaxHp > 0 && Hp < MaxHp;
        if (barraDeMonstro)
        {
            // Example: 30 of 120 HP gives a 0.25 bar with no SP row.
            barras = (Mathf.Clamp((float)Hp / MaxHp, 0f, 1f), 0f, false);
        }
        if (barras != null && !EsconderBarras && Visible && !cam.IsPositionBehind(GlobalPosition) && NameLayer != null)
        {
            if (_barraDeVida == null || !GodotObject.IsInstanceValid(_barraDeVida))
            {
                _barraDeVida = new();
                NameLayer.AddChild(_barraDeVida);
                // The handler is attached once for each new bar, so the bar is removed when the
                // entity leaves the tree.
                TreeExiting += RemoverBarraDeVida;
            }
            (float Hp, float Sp, bool MostraSp) b = barras.Value;
            // AP is shown only for the local account (or Id 0) when SP is shown; Math.Max(1, ...)
            // keeps the division defined when MaxAp is 0, and -1 means no AP row.
            float ap = (Id == Session.AccountId || Id == 0) && b.MostraSp && CharStats.TemAp ? Mathf.Clamp((float)CharStats.Ap / Math.Max(1, CharStats.MaxAp), 0f, 1f) : -1f;
            // Redraws only when a value really changed.
            if (!Mathf.IsEqualApprox(_barraDeVida.Hp, b.Hp) || !Mathf.IsEqualApprox(_barraDeVida.Sp, b.Sp) || _barraDeVida.HasSp != b.MostraSp || !Mathf.IsEqualApprox(_barraDeVida.Ap, ap))
            {
                _barraDeVida.Hp = b.Hp;
                _barraDeVida.Sp = b.Sp;
                _barraDeVida.HasSp = b.MostraSp;
                _barraDeVida.Ap = ap;
                _barraDeVida.QueueRedraw();
            }
            // Scale is 60 over the camera distance, with distance floored at 10: 30 gives 2, 10 or
            // closer gives 6 clamped to 5, 100 gives 0.6 clamped to 0.8.
            float escala = Mathf.Clamp(60f / Mathf.Max(10f, cam.GlobalPosition.DistanceTo(GlobalPosition)) * 1f, 0.8f, 5f);
            float scaleMult = Mathf.Max(1.15f, escala * 1.15f) * Alturas.TamanhoDaBarra;
            if (!Mathf.IsEqualApprox(_barraDeVida.Escala, scaleMult))
            {
                _barraDeVida.Escala = scaleMult;
                _barraDeVida.QueueRedraw();
            }
            // One row for HP only, two with SP, three with AP as well.
            int linhas = b.MostraSp ? (ap >= 0f ? 3 : 2) : 1;
            const float AlturaSpPorLinha = 11f;
            // Example: scaleMult 2.3 with two rows gives width round(220.8) = 221 and height
            // round(25.3) × 2 = 50.
            Vector2 size = new Vector2(Mathf.Round(96f * scaleMult), Mathf.Round(AlturaSpPorLinha * scaleMult) * linhas);
            Vector2 posEcran = new Vector2(Mathf.Round(pos.X - size.X / 2f), Mathf.Round(pos.Y + (barraDeMonstro ? 7f : 5f) * scaleMult));
            if (_barraDeVida.Size != size)
            {
                _barraDeVida.Size = size;
            }
            if (_barraDeVida.Position != posEcran)
            {
                _barraDeVida.Position = posEcran;
            }
            if (!_barraDeVida.Visible)
            {
                _barraDeVida.Visible = true;
            }
            // The name is later pushed down by the bars' height plus 5 pixels.
            barsTop = _barraDeVida.Size.Y + 5f;
        }
        else if (_barraDeVida != null && _barraDeVida.Visible)
        {
            _barraDeVida.Visible = false;
        }
        if (_balao != null && GodotObject.IsInstanceValid(_balao) && _balao.Visible)
        {
            // _balaoAte is compared against engine milliseconds, so the balloon hides once that
            // deadline passes or when the entity is behind the camera.
            if (Time.GetTicksMsec() > _balaoAte || cam.IsPositionBehind(GlobalPosition))
            {
                _balao.Visible = false;
            }
            else
            {
                Alturas.Conferir();
                float altura = (Sprite?.AlturaCelulas ?? 1.6f) + Alturas.Fala;
                Vector2 p = cam.UnprojectPosition(GlobalPosition + CameraUp(cam) * altura);
                // Centred horizontally with its bottom 8 pixels above the projected head point.
                _balao.Position = new Vector2(Mathf.Round(p.X - _balao.Size.X / 2f), Mathf.Round(p.Y - _balao.Size.Y - 8f));
            }
        }
        PosicionarMarcaDeMissao(cam);
        if (_castBar != null && _castBar.Visible && !cam.IsPositionBehind(GlobalPosition))
        {
            Vector2 c = cam.UnprojectPosition(GlobalPosition + CameraUp(cam) * ((Sprite?.AlturaCelulas ?? 1.6f) + Alturas.BarraDeConjuracao));
            _castBar.Position = new Vector2(Mathf.Round(c.X - _castBar.Size.X / 2f), Mathf.Round(c.Y - _castBar.Size.Y - 4f));
        }
        if (_nomeLabel == null || !_nomeLabel.Visible)
        {
            return;
        }
        if (cam.IsPositionBehind(GlobalPosition))
        {
            // Behind the camera the name and guild line are moved far off-screen instead of
            // hidden, keeping their Visible state for later.
            _nomeLabel.Position = new Vector2(-9999, 0f); _linhaDaGuilda.Position = _nomeLabel.Position; return;
        }
        Vector2 namePos = pos;
        // Com a informação de monstro ligada, o nome é refeito sempre que o HP muda.
        if (Kind == EntityKind.Monster && GraphicsSettings.MonstroInfo && Hp != _hpNoNome)
        {
            _hpNoNome = Hp;
            UpdateName();
            _nomeLabel.Visible = true;
        }
        // GetMinimumSize is called only when the text differs from the last measured text.
        if (_nomeLabel.Text != _textoDoNomeMedido)
        {
            _textoDoNomeMedido = _nomeLabel.Text;
            _tamanhoDoNome = _nomeLabel.GetMinimumSize();
            _nomeLabel.Size = _tamanhoDoNome;
        }
        Vector2 titleSize = _tamanhoDoNome;
        float nameY = Mathf.Round(namePos.Y + 6f + barsTop);
        // With a guild line a 28-pixel emblem column sits on the left; the block is as wide as the
        // wider of name and guild, centred on the anchor, and both texts are left-aligned after
        // the column.
        if (_linhaDaGuilda.Visible)
        {
            Guild.EnsureEmblem(GuildId);
            _emblemaDaGuilda.Visible = GuildId != 0 && Guild.Emblems.ContainsKey(GuildId) && !WorldScene.SemEmblema;
            if (_emblemaDaGuilda.Visible)
            {
                _emblemaDaGuilda.Texture = Guild.Emblems[GuildId];
            }
            Vector2 guildSize = _linhaDaGuilda.GetCombinedMinimumSize();
            _linhaDaGuilda.Size = guildSize;
            float iconW = _emblemaDaGuilda.Visible ? 28f : 0f;
            float rowW = iconW + Mathf.Max(titleSize.X, guildSize.X);
            float left = Mathf.Round(namePos.X - rowW / 2f);
            Vector2 nameDest = new Vector2(left + iconW, nameY);
            if (_nomeLabel.Position != nameDest)
            {
                _nomeLabel.Position = nameDest;
            }
            // The guild line overlaps the name label by 4 pixels.
            _linhaDaGuilda.Position = new Vector2(left + iconW, nameY + titleSize.Y - 4f);
            if (_emblemaDaGuilda.Visible)
            {
                float ttlrowH = titleSize.Y - 4f + guildSize.Y;
                // Offsets count back from the guild line: x = -28 puts the emblem in the icon
                // column, and y climbs to the name's top, then centres a 24-pixel icon in the
                // combined height.
                _emblemaDaGuilda.Position = new Vector2(-iconW, -(titleSize.Y - 4f) + Mathf.Round((ttlrowH - 24f) / 2f));
            }
            return;
        }
        // Without a guild line the name is simply centred on the anchor.
        Vector2 nameCentro = new Vector2(Mathf.Round(namePos.X - titleSize.X / 2f), nameY);
        if (_nomeLabel.Position != nameCentro)
        {
            _nomeLabel.Position = nameCentro;
        }
    }

    /// <summary>Eixo "para cima" da câmera no mundo — usado na projeção da barra.</summary>
    private static Vector3 CameraUp(Camera3D cam) => cam.GlobalTransform.Basis.Y;

    /// <summary>Nome sem o trecho a partir de '#', convertido para exibição.</summary>
    public string NomeExibicao
    {
        get
        {
            // Example: "Abc#2" is cut to "Abc" before Enc.ToDisplay; a name without '#' is kept
            // whole.
            string nome = Name ?? "";
            int corte = nome.IndexOf('#');
            if (corte >= 0)
            {
                nome = nome.Substring(0, corte);
            }
            return Enc.ToDisplay(nome);
        }
    }

    /// <summary>
    /// The health bar and quest mark are removed through their TreeExiting handlers; only the other
    /// overlay references are cleared here.
    /// </summary>
    public override void _ExitTree()
    {
        _castBar?.QueueFree();
        _castBar = null;
        _nomeLabel?.QueueFree();
        _nomeLabel = null;
        _linhaDaGuilda?.QueueFree();
        _linhaDaGuilda = null;
        _emblemaDaGuilda = null;
        _guildaLabel = null;
    }

    public void SetCameraDirection(int camDir)
    {
        if (Sprite != null)
        {
            // Without a sprite the camera direction is ignored.
            Sprite.CameraDirection = camDir;
        }
    }

    /// <summary>Define a marca de missão acima do personagem; <paramref name="tipo"/> negativo a esconde.</summary>
    public void DefinirMissao(int tipo, int cor)
    {
        // Type and color are stored first, so PosicionarMarcaDeMissao sees a negative type and
        // stays idle.
        MissaoTipo = tipo;
        MissaoCor = cor;
        if (tipo < 0)
        {
            if (_marcaDeMissao != null && GodotObject.IsInstanceValid(_marcaDeMissao))
            {
                _marcaDeMissao.Visible = false;
            }
            return;
        }
        // With no NameLayer the mark cannot be created, and the call does nothing more.
        if (NameLayer == null)
        {
            return;
        }
        if (_marcaDeMissao == null || !GodotObject.IsInstanceValid(_marcaDeMissao))
        {
            _marcaDeMissao = new MarcaDeMissao();
            NameLayer.AddChild(_marcaDeMissao);
            // The removal handler is attached once, for each mark created.
            TreeExiting += RemoverMarcaDeMissao;
        }
        _marcaDeMissao.Definir(tipo, cor);
        _marcaDeMissao.Visible = true;
    }

    private void PosicionarMarcaDeMissao(Camera3D cam)
    {
        if (_marcaDeMissao == null || !GodotObject.IsInstanceValid(_marcaDeMissao) || MissaoTipo < 0)
        {
            return;
        }
        // Hidden when the entity is invisible, HiddenForOthers is set, or its position is behind
        // the camera.
        bool escondida = !Visible || HiddenForOthers || cam.IsPositionBehind(GlobalPosition);
        _marcaDeMissao.Visible = !escondida;
        if (escondida)
        {
            return;
        }
        Alturas.Conferir();
        float altura = (Sprite?.AlturaCelulas ?? 1.6f) + Alturas.Fala;
        Vector2 p = cam.UnprojectPosition(GlobalPosition + CameraUp(cam) * altura);
        // Default placement: the mark's bottom sits 4 pixels above the speech height point.
        float topo = p.Y - _marcaDeMissao.Size.Y - 4f;
        // Com o balão de fala aberto, a marca fica logo acima dele.
        if (_balao != null && GodotObject.IsInstanceValid(_balao) && _balao.Visible)
        {
            // Open balloon case: the bottom of the mark sits 2 pixels above the balloon's top.
            topo = _balao.Position.Y - _marcaDeMissao.Size.Y - 2f;
        }
        _marcaDeMissao.Position = new Vector2(Mathf.Round(p.X - _marcaDeMissao.Size.X / 2f), Mathf.Round(topo));
    }
}
