using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.UI;

namespace EvneVik.Game
{
    /// <summary>
    ///  Node3D do Godot, eu dou um Node3D pra cada coisa que precisa aparecer
    /// no mundo: player, monstro, NPC, item, efeito de skill. O RenderSystem
    /// cuida da criação e dos pulinhos na tela, e eu aqui cuido do visual de
    /// cada um (em que lado o personagem tá virado, que pose tá tocando,
    /// quando mostrar aquela marca embaixo dos pés, etc.).
    /// </summary>
    public partial class Entity : Node3D
    {
        // Mercenários: nome da classe e a arma dele (espada, lança, arco):
        private static readonly (string nome, string som)[] ArmasDosMercenarios = new[]
        {
            (Enc.Ko("검용병"), Enc.Ko("검")), (Enc.Ko("창용병"), Enc.Ko("창")), (Enc.Ko("활용병"), Enc.Ko("활")),
        };

        // Pastas de gênero dos sprites, em hangul (masculino e feminino):
        private static readonly string PastaMasculina = Enc.Ko("남") + @"\";
        private static readonly string PastaFeminina = Enc.Ko("여") + @"\";

        private static readonly System.Globalization.CultureInfo CulturaBr = new("pt-BR");

        private static readonly HashSet<int> JobsEspeciais = new();

        // Modelos 3D (.gr2) e os nomes de sprite a tentar no lugar deles, em ordem:
        private static readonly System.Collections.Generic.Dictionary<string, string[]> SpritesDosModelos =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["Kguardian90_7.gr2"] = new[] { "knight_guardian", "raydric" },
                ["Aguardian90_8.gr2"] = new[] { "archer_guardian", "raydric_archer" },
                ["Sguardian90_9.gr2"] = new[] { "soldier_guardian", "raydric" },
                ["Empelium90_0.gr2"] = new[] { "empelium", "emperium" },
                ["TREASUREBOX_2.gr2"] = new[] { "treasurebox_2", "treasurebox", "treasure_box", "mimic" },
                ["Guildflag90_1.gr2"] = new[] { "guildflag", "guild_flag" },
                ["Hugeling90_6.gr2"] = new[] { "hugeling", "poring" },
                ["dragon_5.gr2"] = new[] { "zombie_dragon", "dragon_zombie", "acidus" },
            };

        // Trocas de sprite por nome (sem diferenciar maiúsculas):
        private static readonly Dictionary<string, string> TrocasDeSprite = new(StringComparer.OrdinalIgnoreCase);

        // Qual som de ataque esse personagem bate.
        private string SomDaArma()
        {
            // Only untransformed players get a weapon sound. Everyone else gets null.
            if (Kind != EntityKind.Player || Transformado != 0)
                return null;
            return SonsDeArma.DoGolpe(Weapon);
        }

        private void RemoverBalao()
        {
            // IsInstanceValid is false for null and for a freed node, so repeat calls are
            // harmless. Nulling the field after QueueFree makes the next call skip.
            if (GodotObject.IsInstanceValid(_balao))
            {
                _balao.QueueFree();
                _balao = null;
            }
        }

        // Tira a barrinha de HP.
        private void RemoverBarraDeVida()
        {
            if (GodotObject.IsInstanceValid(_barraDeVida))
            {
                _barraDeVida.QueueFree();
                _barraDeVida = null;
            }
        }

        private void RemoverMarcaDeMissao()
        {
            if (GodotObject.IsInstanceValid(_marcaDeMissao))
            {
                _marcaDeMissao.QueueFree();
                _marcaDeMissao = null;
            }
        }

        /// <summary>
        ///  Barrinha de conjuração: enche de verde no tempo pedido e some
        /// sozinha quando o tempo acaba.
        /// </summary>
        private sealed partial class BarraDeConjuracao : Godot.Control
        {
            private double _start;    // Quando começou (em segundos).
            private double _duration; // Quanto vai durar.

            public BarraDeConjuracao()
            {
                // Ignore lets clicks pass through the bar to whatever is under it.
                MouseFilter = Godot.Control.MouseFilterEnum.Ignore;
                Size = new Godot.Vector2(60, 8);
                // Stays hidden until Begin is called.
                Visible = false;
            }

            public void Begin(float seconds)
            {
                // Uses the same engine tick clock that _Process and _Draw read, in seconds.
                _start = Godot.Time.GetTicksMsec() / 1000.0;
                _duration = seconds;
                Visible = true;
            }

            public void End()
            {
                Visible = false;
            }

            public override void _Process(double delta)
            {
                // A hidden bar neither checks its time nor redraws.
                if (!Visible) return;
                // Hides 0.1 s after the duration, so a 2 s cast disappears at 2.1 s and the full
                // bar is seen briefly.
                if (Godot.Time.GetTicksMsec() / 1000.0 - _start > _duration + 0.1)
                    Visible = false;
                // Progress is computed from the clock in _Draw, so the bar must be redrawn every
                // frame while visible.
                QueueRedraw();
            }

            public override void _Draw()
            {
                // Max(0.01) avoids a division by zero, so a zero-length cast shows full at once.
                // At 0.5 s into a 2 s cast the bar is at 0.25.
                float progresso = (float)Godot.Mathf.Clamp(
                    (Godot.Time.GetTicksMsec() / 1000.0 - _start) / Godot.Mathf.Max(0.01, _duration), 0, 1);
                HudStyle.GlossBar(this, new Godot.Rect2(Godot.Vector2.Zero, Size), progresso,
                    new Godot.Color(0.2f, 0.75f, 0.35f, 1f),
                    new Godot.Color(0.6f, 1f, 0.6f, 1f), null);
            }
        }

        /// <summary>
        ///  Barrinha de HP e SP (e AP, quando tem) em cima do personagem, com
        /// as fitas do próprio cliente.
        /// </summary>
        private sealed partial class BarraDeVida : Godot.Control
        {
            public const float AlturaDaLinha = 6.5f;

            // Uma fita por passo de 5% (_1..._20).
            private static Godot.Texture2D[] _fitasHp; // hp
            private static Godot.Texture2D[] _fitasSp;   // sp

            public float Hp = 1f;
            public float Sp = 1f;
            public bool HasSp = true;
            /// <summary>
            /// Any negative value means no AP row. Drawn values are clamped to 0..1.
            /// </summary>
            public float Ap = -1f; // AP: -1 pra quem não tem AP
            public float Escala = 1f; // Multiplica o tamanho

            public BarraDeVida()
            {
                MouseFilter = Godot.Control.MouseFilterEnum.Ignore;
                Size = new Godot.Vector2(62, 16);
            }

            // Carrega as fitas assets/hpbar/<kind>1..20.png; a que não existir
            // fica null.
            private static Godot.Texture2D[] LoadSet(string kind)
            {
                // 21 slots let file number i land at index i. Slot 0 stays null.
                var fitas = new Godot.Texture2D[21];
                for (int i = 1; i <= 20; i++)
                {
                    string caminho = ClientConfig.Fora($"assets/hpbar/{kind}{i}.png");
                    // A missing file leaves its slot null instead of throwing.
                    var imagem = File.Exists(caminho) ? Godot.Image.LoadFromFile(caminho) : null;
                    if (imagem != null)
                        fitas[i] = Godot.ImageTexture.CreateFromImage(imagem);
                }
                return fitas;
            }

            public override void _Draw()
            {
                // Filled on the first draw and shared by every bar, since the fields are static.
                if (_fitasHp == null) _fitasHp = BarTextures.Hp;
                if (_fitasSp == null) _fitasSp = BarTextures.Sp;
                // The height is split into equal rows: three with SP and AP, two with SP only, one
                // with HP only. At 16 pixels that gives 8 per row, or about 5.33 with AP.
                float altura = (HasSp ? Size.Y / (Ap >= 0 ? 3 : 2) : Size.Y);
                DesenharFita(0, altura, Hp, _fitasHp);
                if (HasSp) DesenharFita(altura, altura, Sp, _fitasSp);
                if (HasSp && Ap >= 0)
                {
                    Rect2 faixa = new Rect2(0, altura * 2, Size.X, altura);
                    DrawStyleBox(UiTheme.Flat(new Color(0.02f, 0.02f, 0.03f, 0.85f),
                            new Color(0f, 0f, 0f, 0.9f), 1, 2),
                        faixa);
                    float valor = Mathf.Clamp(Ap, 0, 1);
                    // Below 0.002 only the dark frame is drawn, with no sliver of fill.
                    if (valor > 0.002f)
                    {
                        // Inset one pixel so the fill stays inside the border.
                        var dentro = faixa.Grow(-1f);
                        DrawRect(new Rect2(dentro.Position, new Vector2(dentro.Size.X * valor, dentro.Size.Y)),
                            new Color(0.8f, 0.5f, 0.08f, 1f), true);
                        DrawRect(new Rect2(dentro.Position,
                            new Vector2(dentro.Size.X * valor, dentro.Size.Y * 0.45f)),
                            new Color(1f, 0.8f, 0.3f, 0.8f), true);
                    }
                }
            }

            private void DesenharFita(float y, float altura, float valor, Godot.Texture2D[] fitas)
            {
                Rect2 caixa = new Rect2(0, y, Size.X, altura);
                DrawStyleBox(UiTheme.Flat(new Color(0.02f, 0.02f, 0.03f, 0.85f),
                        new Color(0f, 0f, 0f, 0.9f), 1, 2),
                    caixa);
                // The fill comes from cropping this full ribbon to the value, not from choosing
                // one of the 5% steps.
                Texture2D fita = fitas[20]; // A fita cheia.
                valor = Mathf.Clamp(valor, 0, 1);
                // With no full texture, or an empty value, only the frame is drawn.
                if (fita == null || valor <= 0.002f) return;
                // The source is cropped by the same fraction and skips the texture's top and
                // bottom rows. At 50% on a 60-pixel texture, 30 source pixels stretch over half
                // the inner width.
                Vector2 tamanho = fita.GetSize();
                Rect2 dentro = caixa.Grow(-1f);
                // Recorta a fita na proporção do valor, sem a primeira e a última linha.
                DrawTextureRectRegion(fita, new Rect2(dentro.Position, new Vector2(dentro.Size.X * valor, dentro.Size.Y)),
                    new Rect2(0, 1, tamanho.X * valor, tamanho.Y - 2));
            }
        }
    }
}
