using Godot;
using EvneVik.Effects;

namespace EvneVik.Game;

/// <summary>Os campos que nenhuma outra parte declara e os passos que elas chamam: sombra e luz do chão, rótulos, fim das poses de skill.</summary>
public partial class Entity : Node3D
{
    /// <summary>A coordenada que o servidor manda para quem não tem mais posição no mapa (0xFFFF).</summary>
    public const int Unset = 0xFFFF;
    /// <summary>SP do personagem, para a barra sobre ele (o HP está em <see cref="Hp"/>).</summary>
    public int Sp, MaxSp;
    bool _walking, _deslizeRapido, _poseAtiva, _luzIniciada;
    double _actionTimer, _readyTimer;
    int _poseSeq;
    float _alturaEmPe, _baixoEmPe;
    static PlaneMesh _malhaDaSombra;
    static ShaderMaterial _materialDaSombraRedonda;
    MeshInstance3D _shadow, _shadowCabeca;
    ShaderMaterial _shadowSpriteMat, _shadowCabecaMat;
    BarraDeConjuracao _castBar;
    BarraDeVida _barraDeVida;
    string _textoDoNomeMedido;
    Vector2 _tamanhoDoNome;

    /// <summary>A sombra no chão e a luz do chão sobre o sprite, que seguem o mapa sob o personagem.</summary>
    private void AtualizarEfeitosAtreladosAoMundo(float delta)
    {
        AtualizarSombra();
        AtualizarLuzDoChao(delta);
    }

    /// <summary>Nome, guilda, barras, balão e marca de missão pela câmera em uso.</summary>
    private void PosicionarRotulos()
    {
        // Without a tree or a 3D camera the labels keep their last placement.
        if (IsInsideTree() && GetViewport().GetCamera3D() is Camera3D cam) UpdateNameScreen(cam);
    }

    /// <summary>O som da arma no meio do golpe, se o personagem ainda está lá para dar o golpe.</summary>
    private void NoSomAtual(string som)
    {
        // This runs from a timer, so it rechecks that the entity is alive, has a sprite and is in
        // the scene. The parent hosts the sound.
        if (!IsDead && Sprite != null && IsInsideTree() && GetParent() is Node3D cena) SoundManager.PlayAt(som, Position, cena);
    }

    /// <summary>Passa a pose de skill <paramref name="sequencia"/> ao quadro dado, se ela ainda está em curso.</summary>
    private void QuadroDaPoseDeSkill(int sequencia, int quadro)
    {
        // Timers from an older or released pose carry a stale sequence number, so they change
        // nothing.
        if (sequencia == _poseSeq && _poseAtiva && Sprite != null) Sprite.ForcedFrame = quadro;
    }

    private void SaltarParaFimDaPose(int sequencia, int ate) => QuadroDaPoseDeSkill(sequencia, ate);

    /// <summary>A animação da pose acabou: segura o último quadro até o fim da pose.</summary>
    private void FimDaAnimacaoDaPose(int sequencia, int ate) => QuadroDaPoseDeSkill(sequencia, ate);

    private void FimDaPoseDeSkill(int sequencia)
    {
        // Releases the pose only if the pose that armed this timer is still the current one.
        if (sequencia == _poseSeq) SoltarPoseDeSkill();
    }
}
