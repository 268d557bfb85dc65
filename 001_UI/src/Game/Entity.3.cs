using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.UI;
using EvneVik.World;
using System;

namespace EvneVik.Game;

public partial class Entity : Node3D
{
    private void H()
    {
        bool semSprite = Corpo3D != null && GodotObject.IsInstanceValid(Corpo3D);
        if (Sprite == null || (!Sprite.HasBody && !semSprite) || jrx == null)
        {
            if (jtk != null)
            {
                jtk.Visible = false;
            }
            return;
        }
        float tamanho = 0.5f;
        if (jtk == null)
        {
            jtn ??= new PlaneMesh { Size = new Vector2(2f, 2f) };
            jto ??= new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/shadow_blob.gdshader") };
            jtk = new MeshInstance3D { Mesh = jtn, MaterialOverride = jto, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Layers = 1u << 1, Name = "GroundShadow" };
            AddChild(jtk, false, 0);
        }
        if (!semSprite && GraphicsSettings.SombraDesenhada && Sprite.SombraTex != null)
        {
            jtp ??= new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/shadow_sprite.gdshader") };
            if (jtk.MaterialOverride != jtp)
            {
                jtk.MaterialOverride = jtp;
            }
            jtk.Transform = Transform3D.Identity;
            jtk.Visible = true;
            float forca = 0.8f * Mathf.Clamp(Sprite.Alpha, 0f, 1f) * jrx.ForcaSombraCiclo;
            if (jrx.WaterY is float agua)
            {
                forca *= Mathf.Clamp((GlobalPosition.Y - agua) / 0.6f + 1f, 0f, 1f);
            }
            A(jtp, Sprite.SombraTex, Sprite.SombraTam, Sprite.SombraPos, forca);
            if (forca <= 0.001f)
            {
                jtk.Visible = false;
            }
            if (Sprite.SombraCabecaTex != null && jtk.Visible)
            {
                if (jtq == null)
                {
                    jtr = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/shadow_sprite.gdshader") };
                    jtq = new MeshInstance3D { Mesh = jtn, MaterialOverride = jtr, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Layers = 1u << 1, Name = "GroundShadowHead" };
                    AddChild(jtq, false, 0);
                }
                jtq.Visible = true;
                A(jtr, Sprite.SombraCabecaTex, Sprite.SombraCabecaTam, Sprite.SombraCabecaPos, forca);
            }
            else if (jtq != null)
            {
                jtq.Visible = false;
            }
            return;
        }
        if (jtq != null)
        {
            jtq.Visible = false;
        }
        if (jtk.MaterialOverride != jto)
        {
            jtk.MaterialOverride = jto;
        }
        if (jtm < 0f)
        {
            jtm = semSprite ? Mathf.Clamp(Corpo3D!.Raio, 0.6f, 6f) : Mathf.Clamp(Sprite.BodyExtent().Item2 * 1.15f, 0.7f, 2.6f);
        }
        tamanho = jtm;
        float x = CellX + 0.5f, z = CellY + 0.5f;
        float dx = jrx.HeightAt(x + 0.5f, z) - jrx.HeightAt(x - 0.5f, z);
        float dz = jrx.HeightAt(x, z + 0.5f) - jrx.HeightAt(x, z - 0.5f);
        Vector3 u = new Vector3(1f, dx, 0f).Normalized(), f = new Vector3(0f, dz, 1f).Normalized();
        Vector3 r = f.Cross(u).Normalized();
        jtk.Transform = new Transform3D(new Basis(u * tamanho, r, f * tamanho * 0.72f), new Vector3(0f, -0.2f, 0f));
        jtk.Visible = true;
        float intensidade = (semSprite ? 0.6f : 0.42f) * Mathf.Clamp(Sprite.Alpha, 0f, 1f) * jrx.ForcaSombraCiclo;
        if (jrx.WaterY is float agua2)
        {
            intensidade *= Mathf.Clamp((GlobalPosition.Y - agua2) / 0.6f + 1f, 0f, 1f);
        }
        if (intensidade <= 0.001f)
        {
            jtk.Visible = false;
            return;
        }
        if (!Mathf.IsEqualApprox(intensidade, jtl))
        {
            jtl = intensidade;
            jtk.SetInstanceShaderParameter(SN.De("strength"), intensidade);
        }
    }

    private void A(float delta)
    {
        if (Sprite == null)
        {
            return;
        }
        Vector3 alvo = GraphicsSettings.LuzDoChaoNosPersonagens && jrx != null ? jrx.LuzDoChaoEm(CellX, CellY) : Vector3.One;
        if (jrx?.WaterY is float agua)
        {
            // Personagens escurecem e ficam azulados dentro d'água.
            if (jrx.Gat != null && !jrx.Gat.IsWalkable(Mathf.FloorToInt(CellX), Mathf.FloorToInt(CellY)))
            {
                float fator = Mathf.Clamp((agua - GlobalPosition.Y) / 1.5f, 0f, 1f);
                if (fator > 0f)
                {
                    alvo *= Vector3.One.Lerp(new Vector3(0.36f, 0.64f, 0.8f), 0.85f * fator);
                }
            }
        }
        jts = jtt ? jts.Lerp(alvo, 1f - Mathf.Exp(-delta * 8f)) : alvo;
        jtt = true;
        // Quantiza em degraus de 1/128 para o sprite só ser atualizado quando a mudança é visível.
        Vector3 deg = (jts * 128f).Round() / 128f;
        if (deg != Sprite.LuzDoChao)
        {
            Sprite.LuzDoChao = deg;
        }
    }

    private void h()
    {
        if (jrx == null)
        {
            return;
        }
        float cx = CellX + Nado.X, cy = CellY + Nado.Y;
        Vector3 pos = jrx.RoPosition(cx, cy);
        if (Kind == EntityKind.Npc || Kind == EntityKind.NpcEvent)
        {
            if (jrx.WaterY is float y && pos.Y > -y && !jrx.Gat.IsWalkable((int)cx, (int)cy))
            {
                pos.Y = Mathf.Min(pos.Y, -y + 0.5f);
            }
        }
        Position = pos;
    }

    /// <summary>Começa a barra de cast acima do personagem. <paramref name="seconds"/> é a duração total.</summary>
    public void StartCast(float seconds)
    {
        if (NameLayer == null)
        {
            return;
        }
        if (jtu == null)
        {
            jtu = new();
            NameLayer.AddChild(jtu);
        }
        jtu.A(seconds);
    }
    /// <summary>Fecha a barra de cast (se houver).</summary>
    public void StopCast() => jtu?.A();

    /// <summary>Posiciona na tela as barras, o balão de fala, a barra de cast, a marca de missão e o nome/guilda acima do personagem.</summary>
    public void UpdateNameScreen(Camera3D cam)
    {
        float barsTop = 0f;
        Alturas.Conferir();
        float barrasAltura = Sprite?.AlturaCelulas ?? 1.6f;
        float splatsAltura = Sprite?.AbaixoCelulas ?? 0f;
        // Jogadores usam as alturas medidas enquanto parados; NPCs mantêm a maior altura já vista.
        if (IsPlayerLike && Sprite != null)
        {
            if (Sprite.MovimentoAtual == 0)
            {
                jtd = barrasAltura;
                jte = splatsAltura;
            }
            else if (jtd > 0f)
            {
                barrasAltura = jtd;
                splatsAltura = jte;
            }
        }
        else if ((Kind == EntityKind.Npc || Kind == EntityKind.NpcEvent) && Sprite != null)
        {
            jtf = float.IsNaN(jtf) ? splatsAltura : Mathf.Max(jtf, splatsAltura);
            splatsAltura = jtf;
        }
        float above = splatsAltura + Alturas.BarraDeVida;
        Vector2 pos = cam.UnprojectPosition(GlobalPosition - CameraUp(cam) * above);
        (float Hp, float Sp, bool MostraSp)? barras = BarsProvider?.Invoke();
        // Monstro mostra o próprio nível de vida sempre que não estiver com vida cheia.
        bool barraDeMonstro = barras == null && Kind == EntityKind.Monster && !IsDead && MaxHp > 0 && Hp < MaxHp;
        if (barraDeMonstro)
        {
            barras = (Mathf.Clamp((float)Hp / MaxHp, 0f, 1f), 0f, false);
        }
        if (barras != null && !EsconderBarras && Visible && !cam.IsPositionBehind(GlobalPosition) && NameLayer != null)
        {
            if (jtv == null || !GodotObject.IsInstanceValid(jtv))
            {
                jtv = new();
                NameLayer.AddChild(jtv);
                TreeExiting += k;
            }
            (float Hp, float Sp, bool MostraSp) b = barras.Value;
            float ap = (Id == Session.AccountId || Id == 0) && b.MostraSp && CharStats.TemAp ? Mathf.Clamp((float)CharStats.Ap / Math.Max(1, CharStats.MaxAp), 0f, 1f) : -1f;
            if (!Mathf.IsEqualApprox(jtv.jud, b.Hp) || !Mathf.IsEqualApprox(jtv.jue, b.Sp) || jtv.juf != b.MostraSp || !Mathf.IsEqualApprox(jtv.b, ap))
            {
                jtv.jud = b.Hp;
                jtv.jue = b.Sp;
                jtv.juf = b.MostraSp;
                jtv.b = ap;
                jtv.QueueRedraw();
            }
            float escala = Mathf.Clamp(60f / Mathf.Max(10f, cam.GlobalPosition.DistanceTo(GlobalPosition)) * 1f, 0.8f, 5f);
            float scaleMult = Mathf.Max(1.15f, escala * 1.15f) * Alturas.TamanhoDaBarra;
            if (!Mathf.IsEqualApprox(jtv.C, scaleMult))
            {
                jtv.C = scaleMult;
                jtv.QueueRedraw();
            }
            int linhas = b.MostraSp ? (ap >= 0f ? 3 : 2) : 1;
            const float AlturaSpPorLinha = 11f;
            Vector2 size = new Vector2(Mathf.Round(96f * scaleMult), Mathf.Round(AlturaSpPorLinha * scaleMult) * linhas);
            Vector2 posEcran = new Vector2(Mathf.Round(pos.X - size.X / 2f), Mathf.Round(pos.Y + (barraDeMonstro ? 7f : 5f) * scaleMult));
            if (jtv.Size != size)
            {
                jtv.Size = size;
            }
            if (jtv.Position != posEcran)
            {
                jtv.Position = posEcran;
            }
            if (!jtv.Visible)
            {
                jtv.Visible = true;
            }
            barsTop = jtv.Size.Y + 5f;
        }
        else if (jtv != null && jtv.Visible)
        {
            jtv.Visible = false;
        }
        if (jsk != null && GodotObject.IsInstanceValid(jsk) && jsk.Visible)
        {
            if (Time.GetTicksMsec() > jsl || cam.IsPositionBehind(GlobalPosition))
            {
                jsk.Visible = false;
            }
            else
            {
                Alturas.Conferir();
                float altura = (Sprite?.AlturaCelulas ?? 1.6f) + Alturas.Fala;
                Vector2 p = cam.UnprojectPosition(GlobalPosition + CameraUp(cam) * altura);
                jsk.Position = new Vector2(Mathf.Round(p.X - jsk.Size.X / 2f), Mathf.Round(p.Y - jsk.Size.Y - 8f));
            }
        }
        PosicionarMarcaDeMissao(cam);
        if (jtu != null && jtu.Visible && !cam.IsPositionBehind(GlobalPosition))
        {
            Vector2 c = cam.UnprojectPosition(GlobalPosition + CameraUp(cam) * ((Sprite?.AlturaCelulas ?? 1.6f) + Alturas.BarraDeConjuracao));
            jtu.Position = new Vector2(Mathf.Round(c.X - jtu.Size.X / 2f), Mathf.Round(c.Y - jtu.Size.Y - 4f));
        }
        if (jrt == null || !jrt.Visible)
        {
            return;
        }
        if (cam.IsPositionBehind(GlobalPosition))
        {
            jrt.Position = new Vector2(-9999, 0f); jru.Position = jrt.Position; return;
        }
        Vector2 namePos = pos;
        // Com a informação de monstro ligada, o nome é refeito sempre que o HP muda.
        if (Kind == EntityKind.Monster && GraphicsSettings.MonstroInfo && Hp != jtx)
        {
            jtx = Hp;
            UpdateName();
            jrt.Visible = true;
        }
        if (jrt.Text != jtw)
        {
            jtw = jrt.Text;
            jty = jrt.GetMinimumSize();
            jrt.Size = jty;
        }
        Vector2 titleSize = jty;
        float nameY = Mathf.Round(namePos.Y + 6f + barsTop);
        if (jru.Visible)
        {
            Guild.EnsureEmblem(GuildId);
            jrv.Visible = GuildId != 0 && Guild.Emblems.ContainsKey(GuildId) && !WorldScene.SemEmblema;
            if (jrv.Visible)
            {
                jrv.Texture = Guild.Emblems[GuildId];
            }
            Vector2 guildSize = jru.GetCombinedMinimumSize();
            jru.Size = guildSize;
            float iconW = jrv.Visible ? 28f : 0f;
            float rowW = iconW + Mathf.Max(titleSize.X, guildSize.X);
            float left = Mathf.Round(namePos.X - rowW / 2f);
            Vector2 nameDest = new Vector2(left + iconW, nameY);
            if (jrt.Position != nameDest)
            {
                jrt.Position = nameDest;
            }
            jru.Position = new Vector2(left + iconW, nameY + titleSize.Y - 4f);
            if (jrv.Visible)
            {
                float ttlrowH = titleSize.Y - 4f + guildSize.Y;
                jrv.Position = new Vector2(-iconW, -(titleSize.Y - 4f) + Mathf.Round((ttlrowH - 24f) / 2f));
            }
            return;
        }
        Vector2 nameCentro = new Vector2(Mathf.Round(namePos.X - titleSize.X / 2f), nameY);
        if (jrt.Position != nameCentro)
        {
            jrt.Position = nameCentro;
        }
    }

    /// <summary>Eixo "para cima" da câmera no mundo — usado na projeção da barra.</summary>
    private static Vector3 CameraUp(Camera3D cam) => cam.GlobalTransform.Basis.Y;

    /// <summary>Nome sem o trecho a partir de '#', convertido para exibição.</summary>
    private string NomeExibicao
    {
        get
        {
            string nome = Name ?? "";
            int corte = nome.IndexOf('#');
            if (corte >= 0)
            {
                nome = nome.Substring(0, corte);
            }
            return Enc.ToDisplay(nome);
        }
    }

    public override void _ExitTree()
    {
        jtu?.QueueFree();
        jtu = null;
        jrt?.QueueFree();
        jrt = null;
        jru?.QueueFree();
        jru = null;
        jrv = null;
        jrw = null;
    }

    public void SetCameraDirection(int camDir)
    {
        if (Sprite != null)
        {
            Sprite.CameraDirection = camDir;
        }
    }

    /// <summary>Define a marca de missão acima do personagem; <paramref name="tipo"/> negativo a esconde.</summary>
    public void DefinirMissao(int tipo, int cor)
    {
        MissaoTipo = tipo;
        MissaoCor = cor;
        if (tipo < 0)
        {
            if (jtz != null && GodotObject.IsInstanceValid(jtz))
            {
                jtz.Visible = false;
            }
            return;
        }
        if (NameLayer == null)
        {
            return;
        }
        if (jtz == null || !GodotObject.IsInstanceValid(jtz))
        {
            jtz = new MarcaDeMissao();
            NameLayer.AddChild(jtz);
            TreeExiting += L;
        }
        jtz.Definir(tipo, cor);
        jtz.Visible = true;
    }

    private void PosicionarMarcaDeMissao(Camera3D cam)
    {
        if (jtz == null || !GodotObject.IsInstanceValid(jtz) || MissaoTipo < 0)
        {
            return;
        }
        bool escondida = !Visible || HiddenForOthers || cam.IsPositionBehind(GlobalPosition);
        jtz.Visible = !escondida;
        if (escondida)
        {
            return;
        }
        Alturas.Conferir();
        float altura = (Sprite?.AlturaCelulas ?? 1.6f) + Alturas.Fala;
        Vector2 p = cam.UnprojectPosition(GlobalPosition + CameraUp(cam) * altura);
        float topo = p.Y - jtz.Size.Y - 4f;
        // Com o balão de fala aberto, a marca fica logo acima dele.
        if (jsk != null && GodotObject.IsInstanceValid(jsk) && jsk.Visible)
        {
            topo = jsk.Position.Y - jtz.Size.Y - 2f;
        }
        jtz.Position = new Vector2(Mathf.Round(p.X - jtz.Size.X / 2f), Mathf.Round(topo));
    }
}
