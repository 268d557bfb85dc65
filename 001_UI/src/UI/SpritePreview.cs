using Godot;
using EvneVik.Data;
using EvneVik.Game;
using EvneVik.Render;
using EvneVik.Resources;

namespace EvneVik.UI;

/// <summary>Miniatura do personagem para as telas de criação/seleção: um <see cref="EntitySprite"/> parado num
/// <c>SubViewport</c> próprio, visto por uma câmera ortográfica.</summary>
public partial class SpritePreview : SubViewportContainer
{
    /// <summary>Tamanho da área da miniatura.</summary>
    public Vector2I ViewSize = new(140, 170);
    /// <summary>O tamanho, na vista ortográfica, do que cabe na miniatura.</summary>
    public float OrthoSize = 4.2f;
    /// <summary>A altura da câmera, que fica em (0, CameraHeight, 20).</summary>
    public float CameraHeight = 1.4f;

    /// <summary>Com <see cref="AutoEnquadrar"/>: a folga que se deixa em volta da figura.</summary>
    public float Folga = 1.3f;
    /// <summary>Com <see cref="AutoEnquadrar"/>: o menor zoom permitido.</summary>
    public float OrthoMinimo = 1.8f;
    /// <summary>Com <see cref="AutoEnquadrar"/>: o maior zoom permitido.</summary>
    public float OrthoMaximo = 6.5f;
    private float _alturaMedida = -1f;
    private float _abaixoMedido = -1f;

    /// <summary>Põe a sombra no monstro de <see cref="MostrarMonstro"/>.</summary>
    public bool ComSombra;

    /// <summary>Ajusta o zoom e a altura da câmera ao tamanho medido da figura.</summary>
    public bool AutoEnquadrar;

    /// <summary>Encena quando o personagem chega: a entrada e depois, em loop, as poses e as viradas.</summary>
    public bool Encenar;

    /// <summary>A ação fixa que o personagem assume ao ser mostrado (-1 = nenhuma).</summary>
    public int Acao = -1;

    /// <summary>Congela a imagem alguns quadros depois de aplicar o look.</summary>
    public bool Congelar;

    private int _quadrosAteCongelar, _fase;
    private Camera3D _cam;
    private double _t;
    private Node3D _root;
    private (CharInfo c, int direction)? _pend;

    private SubViewport _vp; private EntitySprite _sprite; public EntitySprite Sprite => _sprite;

    public override void _Ready()
    {
        Stretch = true;
        CustomMinimumSize = ViewSize;
        _vp = new SubViewport { OwnWorld3D = true, TransparentBg = true, Size = ViewSize, RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
        AddChild(_vp);
        _root = new Node3D(); _vp.AddChild(_root);
        // Only the last Show made before _Ready is kept. It is replayed here, before the camera
        // exists, which is fine because Show does not touch the camera.
        if (_pend is { } p) { _pend = null; Show(p.c, p.direction); }
        SetProcess(true);
        _cam = new Camera3D { Projection = Camera3D.ProjectionType.Orthogonal, Size = OrthoSize, Position = new Vector3(0, CameraHeight, 20), Current = true };
        _root.AddChild(_cam);
    }

    /// <summary>Troca o personagem (rosto, roupa, arma…) e a direção. Antes do <c>_Ready</c> fica guardado para depois.</summary>
    public void Show(CharInfo c, int direction = 0)
    {
        Info = c;
        // Info is updated even when the sprite is built later.
        if (_root == null) { _pend = (c, direction); return; }
        // QueueFree removes the old sprite at the end of the frame, so for that frame it still
        // sits under _root next to the new one.
        _sprite?.QueueFree(); _sprite = null;
        if (c == null) return;
        _sprite = new EntitySprite { IsPlayerType = true, Direction = direction };
        _root.AddChild(_sprite);
        // A nonzero JobVisual replaces Job for drawing. The clothing part comes from c.Body.
        ApplyLook(_sprite, c.JobVisual != 0 ? c.JobVisual : c.Job, c.Sex, c.Hair, c.HairColor, c.ClothesColor, c.HeadTop, c.HeadMid, c.HeadBottom, c.Weapon, c.Shield, c.Robe, 0, c.Body);
        if (Acao >= 0) _sprite.SetAction(Acao, true, true);
        if (Encenar) Entrar();
        if (Congelar) { _vp.RenderTargetUpdateMode = SubViewport.UpdateMode.Always; _quadrosAteCongelar = 6; }
    }

    /// <summary>Mostra um monstro (ou, não havendo, um NPC) pelo nome do arquivo. Retorna se o arquivo estava lá.</summary>
    public bool MostrarMonstro(string arquivo)
    {
        // Unlike Show, a call before _Ready is not stored for later; it just returns false.
        if (_root == null) return false;
        _sprite?.QueueFree(); _sprite = null;
        _sprite = new EntitySprite { IsPlayerType = false };
        _root.AddChild(_sprite);
        _sprite.SetPart(SpritePartKind.Body, SpritePaths.MonsterPath(arquivo));
        // Falls back to the NPC file only when the monster file gave no body.
        if (!_sprite.HasBody) _sprite.SetPart(SpritePartKind.Body, SpritePaths.NpcPath(arquivo));
        if (ComSombra) _sprite.SetPart(SpritePartKind.Shadow, "data\\sprite\\shadow");
        _sprite.SetAction(0, true, true);
        return _sprite.HasBody;
    }

    /// <summary>Muda só o look: troca as partes, fica na ação, na direção, e mexe em nada mais.</summary>
    public void Trocar(CharInfo c)
    {
        if (c == null) return;
        if (_sprite == null) { Show(c); return; }
        ApplyLook(_sprite, c.JobVisual != 0 ? c.JobVisual : c.Job, c.Sex, c.Hair, c.HairColor, c.ClothesColor, c.HeadTop, c.HeadMid, c.HeadBottom, c.Weapon, c.Shield, c.Robe, 0, c.Body);
        if (Congelar) { _vp.RenderTargetUpdateMode = SubViewport.UpdateMode.Always; _quadrosAteCongelar = 6; }
    }

    /// <summary>Troca o tamanho e a altura da câmera.</summary>
    public void Enquadrar(float ortho, float altura)
    {
        OrthoSize = ortho; CameraHeight = altura;
        if (_cam == null) return;
        _cam.Size = ortho;
        _cam.Position = new Vector3(0, altura, 20);
    }

    /// <summary>Recomeça a entrada do personagem na miniatura.</summary>
    public void Entrar()
    {
        // Phase and timer reset even with no sprite, so the next sprite's scene starts from the
        // entrance.
        _fase = 0; _t = 0;
        if (_sprite == null) return;
        _sprite.Direction = 0;
        _sprite.SetAction(EntrarAcao, true, true);
    }

    private const int EntrarAcao = 1;
    private const int PrepararAcao = 0;
    private const double ENTRAR_S = 1.7;
    private const double PREPARAR_S = 3.2;
    private const double ATACAR_S = 3.4;
    private const double VIRAR_S = 1.6;
    private const float ALTURA_ENTRADA = 1.5f;
    private const float ZOOM_ENTRADA = 1.6f;

    public override void _Process(double delta)
    {
        // Freezing works as a countdown: Show and Trocar render every frame for 6 frames, then
        // Once draws one last frame and updates stop until the next look change.
        if (_quadrosAteCongelar > 0 && --_quadrosAteCongelar == 0) _vp.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
        if (AutoEnquadrar && _sprite != null && _sprite.HasBody && _cam != null)
        {
            float alturaNova = _sprite.AlturaCelulas, abaixoNovo = _sprite.AbaixoCelulas;
            // Measurements only grow, and the 0.05 margin ignores small frame-to-frame changes.
            // The starting value of -1 makes the first reading always trigger. Neither field is
            // reset in Show, so across characters the framing only widens.
            if (alturaNova > _alturaMedida + 0.05f || abaixoNovo > _abaixoMedido + 0.05f)
            {
                alturaNova = Mathf.Max(alturaNova, _alturaMedida);
                abaixoNovo = Mathf.Max(abaixoNovo, _abaixoMedido);
                _alturaMedida = alturaNova; _abaixoMedido = abaixoNovo;
                // Example: height 3, below 0.5 and Folga 1.3 give (3 + 0.5) × 1.3 = 4.55. That
                // lies within [1.8, 6.5], so the size stays 4.55.
                float tam = Mathf.Clamp((alturaNova + abaixoNovo) * Folga, OrthoMinimo, OrthoMaximo);
                // The camera sits at the midpoint of the span from -below to +height, (3 - 0.5) /
                // 2 = 1.25. The cap tam/2 - below keeps the view's lower edge at or under -below
                // even when the size is clamped. With the numbers above, the cap is 1.775 and does
                // not apply.
                Enquadrar(tam, Mathf.Min((alturaNova - abaixoNovo) / 2f, tam / 2f - abaixoNovo));
            }
        }
        if (!Encenar || _sprite == null || _cam == null) return;
        _t += delta;
        switch (_fase)
        {
            case 0: // a figura desce do alto e o zoom se fecha até o tamanho de sempre
            {
                float entrada = Mathf.Clamp((float)(_t / ENTRAR_S), 0f, 1f);
                // Smoothstep eases the entrance in and out. The value starts at 0 and ends at 1,
                // so the figure lands exactly at y = 0.
                float suave = entrada * entrada * (3f - 2f * entrada);
                _sprite.Position = new Vector3(0, Mathf.Lerp(ALTURA_ENTRADA, 0, suave), 0);
                // Phase 0 overwrites the camera size every frame, starting 1.6 times wider than
                // OrthoSize. An Enquadrar during the entrance only changes the size it ends at.
                _cam.Size = Mathf.Lerp(OrthoSize * ZOOM_ENTRADA, OrthoSize, suave);
                if (entrada >= 1f) { _fase = 1; _t = 0; _sprite.SetAction(PrepararAcao, true, true); }
                break;
            }
            case 1: // repouso
                if (_t > PREPARAR_S) { _fase = 2; _t = 0; _sprite.SetAction(2, true, true); }
                break;
            case 2: // a pose
                if (_t > ATACAR_S) { _fase = 3; _t = 0; _sprite.SetAction(0, true, true); }
                break;
            case 3: // repouso outra vez, e vira para um lado
                if (_t > VIRAR_S) { _fase = 4; _t = 0; _sprite.Direction = 7; }
                break;
            case 4: // ...e para o outro
                if (_t > VIRAR_S) { _fase = 5; _t = 0; _sprite.Direction = 1; }
                break;
            // Handles phase 5. Phases 1 to 5 loop forever without going back to the entrance.
            default: // volta de frente e recomeça o loop
                if (_t > VIRAR_S) { _fase = 1; _t = 0; _sprite.Direction = 0; }
                break;
        }
    }

    /// <summary>Troca o personagem a partir das partes soltas do look.</summary>
    public void ShowLook(int job, int sex, int hair, int hairColor, int clothes, int top, int mid, int bottom, int direction = 0, int weapon = 0, int shield = 0, int robe = 0, int jobBase = 0)
    {
        // _root is used directly here, so this needs _Ready to have run first.
        _sprite?.QueueFree();
        _sprite = new EntitySprite { IsPlayerType = true, Direction = direction };
        _root.AddChild(_sprite);
        ApplyLook(_sprite, job, sex, hair, hairColor, clothes, top, mid, bottom, weapon, shield, robe, jobBase, 0);
    }

    /// <summary>Monta todas as partes de um personagem num <see cref="EntitySprite"/>: corpo, roupa, cabeça, barba,
    /// acessórios, capa, arma e escudo.</summary>
    public static void ApplyLook(EntitySprite s, int job, int sex, int hair, int hairColor, int clothesColor, int top, int mid, int bottom, int weapon = 0, int shield = 0, int robe = 0, int jobBase = 0, int roupa = 0)
    {
        s.IsMale = sex == 1;
        s.CapaId = robe;
        s.CapaSexo = sex;
        s.CapaClasse = CustomJobs.VisualBase(job);

        // formas sem cabeça nem equipamento: só o corpo e a sombra
        if (job == 4356 || job == 4357)
        {
            s.BodyScale = s.HeadScale = Vector2.One;
            s.BodyOffsets = CustomJobs.BodyOffsets(job, sex);
            s.SetPart(SpritePartKind.Shadow, "data\\sprite\\shadow");
            string corpoForma = jobBase != 0 ? SpritePaths.FormaBodyPath(job, jobBase, sex) : SpritePaths.BodyPath(job, sex);
            s.SetPart(SpritePartKind.Body, corpoForma, SpritePaths.FormaPalette(job, jobBase, clothesColor));
            var semUso = new[] { SpritePartKind.Head, SpritePartKind.AccTop, SpritePartKind.AccMid, SpritePartKind.AccBottom, SpritePartKind.Weapon, SpritePartKind.Shield, SpritePartKind.Robe };
            foreach (var parte in semUso) s.RemovePart(parte);
            s.Beard = 0;
            return;
        }

        s.BodyScale = CustomJobs.BodyScale(job, sex);
        s.HeadScale = CustomJobs.HeadScale(job, sex);
        s.EscalaDoDesenhoDaCabeca = CustomJobs.EscalaDoCabelo(hair);
        s.BodyOffsets = CustomJobs.BodyOffsets(job, sex);
        s.WeaponOffsets = CustomJobs.WeaponOffsets(job, sex);
        s.SetPart(SpritePartKind.Robe, SpritePaths.RobePath(robe, job, sex), null, ClientData.CapaAnimada(robe));
        s.SetPart(SpritePartKind.Shadow, "data\\sprite\\shadow");

        // paleta do corpo: a do próprio job, ou a do job base se aquele não tiver
        string paleta = SpritePaths.BodyPalette(job, clothesColor, sex);
        // The job base palette is tried only when it differs from the job itself.
        if (paleta == null && jobBase != 0 && jobBase != job) paleta = SpritePaths.BodyPalette(jobBase, clothesColor, sex);
        s.SetPart(SpritePartKind.Body, SpritePaths.BodyPath(job, sex), paleta);
        string roupaPath = SpritePaths.RoupaPath(job, sex, roupa);
        // When a clothing path exists, it replaces the Body part set just above.
        if (roupaPath != null) s.SetPart(SpritePartKind.Body, roupaPath, SpritePaths.RoupaPalette(job, sex, roupa, clothesColor));

        string cabeca = SpritePaths.HeadPath(hair, sex, job);
        s.SetPart(SpritePartKind.Head, cabeca, SpritePaths.HairPalette(hair, hairColor, sex, job));
        s.Beard = sex == 1 ? SpritePaths.BeardOf(hair) : 0;
        // Only male heads are noted for beard drawing, matching Beard being 0 for other sexes.
        if (sex == 1) FaceBeard.NoteHead(ResourceCache.GetSpr(cabeca + ".spr"), SpritePaths.HairStyle(hair));

        // acessórios: o mesmo item em mais de um lugar só aparece uma vez
        s.SetPart(SpritePartKind.AccTop, ItemTables.AccessoryPath(top, sex), null,
            ClientData.AcessorioAnimado(top), ClientData.AcessorioFixo(top), ClientData.AcessorioAtras(top));
        // Passing a null path clears the slot, so a repeated accessory is drawn once, in the
        // highest slot it fills.
        s.SetPart(SpritePartKind.AccMid, mid != top ? ItemTables.AccessoryPath(mid, sex) : null, null,
            ClientData.AcessorioAnimado(mid), ClientData.AcessorioFixo(mid), ClientData.AcessorioAtras(mid));
        s.SetPart(SpritePartKind.AccBottom, bottom != top && bottom != mid ? ItemTables.AccessoryPath(bottom, sex) : null, null,
            ClientData.AcessorioAnimado(bottom), ClientData.AcessorioFixo(bottom), ClientData.AcessorioAtras(bottom));

        bool armaNoDesenho = CustomJobs.ArmaNoDesenho(job);
        if (!armaNoDesenho)
        {
            // A paired weapon fills both hands. The shield slot is cleared and the rest is
            // skipped.
            string dupla = ItemTables.ArmaDupla(job, sex, weapon, shield);
            if (dupla != null)
            {
                s.SetPart(SpritePartKind.Weapon, dupla);
                s.SetPart(SpritePartKind.Shield, null);
                return;
            }
        }
        s.SetPart(SpritePartKind.Weapon, armaNoDesenho ? null : ItemTables.WeaponPath(job, sex, weapon));
        if (ItemTables.TipoDeMaoEsquerda(shield) != 0)
        {
            // arma na mão esquerda; some com as armas de 25 a 30
            bool semMaoEsquerda = weapon >= 25 && weapon <= 30;
            s.SetPart(SpritePartKind.Shield, armaNoDesenho || semMaoEsquerda ? null : ItemTables.WeaponPath(job, sex, shield));
            return;
        }
        s.SetPart(SpritePartKind.Shield, ItemTables.ShieldPath(job, sex, shield));
    }
}
