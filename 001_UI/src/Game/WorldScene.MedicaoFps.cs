/*
 * Diagnostic routines on the world scene that measure frame cost by awaiting ProcessFrame one
 * frame at a time. TestFPS, MedirHud and MedirQuadro first uncap the frame rate: Engine.MaxFps set
 * to 0 and vsync disabled. Results go to the log, and MedirFps also shows them as messages.
 * TestFPS and MedirQuadro quit the game when done. MedirFps uses _medindoFps to refuse a second
 * run while one is still going. MedirHud hides each HUD control in turn to attribute cost to it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using EvneVik;
using EvneVik.Core;
using EvneVik.Net;
using EvneVik.Render;
using EvneVik.UI;

namespace EvneVik.Game;

public partial class WorldScene : Node
{
    private enum Modo
    {
        Nenhum=0,
        Primeiro=1,
        Segundo=2,
    }

    /// <summary>
    /// Runs two measured stages, standing and then with TestSegurar set, and quits with exit code 0
    /// afterwards.
    /// </summary>
    private async void TestFPS()
    {
    var vx=GetViewport();
    RenderingServer.ViewportSetMeasureRenderTime(vx.GetViewportRid(),true);
    Engine.MaxFps=0;
    DisplayServer.WindowSetVsyncMode(DisplayServer.VSyncMode.Disabled);
    Prof.On=true;

    // Thirty frames pass before the first stage, so the new frame settings and profiler are in
    // effect when measuring starts.
    for(int i=0;i<30;i++)await ToSignal(GetTree(),SceneTree.SignalName.ProcessFrame);

    await MedirEtapa("parado");

    // Twenty frames pass between setting TestSegurar and the second stage, and TestSegurar is
    // cleared once that stage ends.
    TestSegurar=6;
    for(int i=0;i<20;i++)await ToSignal(GetTree(),SceneTree.SignalName.ProcessFrame);

    await MedirEtapa("andando");
    TestSegurar=0;

    GetTree().Quit(0);
	}

    /// <summary>
    /// Samples frames for 20 seconds and splits them by whether the player is walking at the moment
    /// each frame ends.
    /// </summary>
    private async void MedirFps()
    {
        // The flag is cleared only after the loop and report finish, so a call during a run just
        // shows a message and returns.
        if(_medindoFps){MostrarMensagem(Lang.T("Ja estou medindo o FPS, espere terminar."));return;}
        _medindoFps=true;
        MostrarMensagem(Lang.T("Medindo o FPS por 20 segundos: fique um pouco parado e depois ande (segure o mouse longe do personagem)."));
        var vp=GetViewport().GetViewportRid();
        RenderingServer.ViewportSetMeasureRenderTime(vp,true);
        // The previous Prof.On value is kept and restored at the end. The first Report call's
        // result is discarded.
        bool profAnterior=Prof.On;Prof.On=true;Prof.Report(1);
        var parado=new List<double>();var andando=new List<double>();
        double cpuParado=0,cpuAndando=0;
        // Snapshots of created textures and generation-0 GC collections, so the log shows only
        // what happened during the run.
        int texturasAntes=SpriteTextures.Created;int coletasAntes=GC.CollectionCount(0);
        ulong fim=Time.GetTicksUsec();ulong t0=fim;
        // The loop ends after 20,000,000 microseconds (20 s), or earlier if the scene leaves the
        // tree. The partial samples are still reported.
        while(Time.GetTicksUsec()-fim<20000000&&IsInsideTree()){
            await ToSignal(GetTree(),SceneTree.SignalName.ProcessFrame);
            // Milliseconds since the previous frame end, for example 16,700 µs gives 16.7 ms.
            ulong t=Time.GetTicksUsec();double ms=(t-t0)/1000.0;t0=t;
            // CPU render time for this viewport plus frame setup time. It is summed per group and
            // averaged later.
            double frame=RenderingServer.ViewportGetMeasuredRenderTimeCpu(vp)+RenderingServer.GetFrameSetupTimeCpu();
            if(_jogador!=null&&_jogador.IsWalking){andando.Add(ms);cpuAndando+=frame;}
            else{parado.Add(ms);cpuParado+=frame;}
        }
        // Math.Max keeps the frame count passed in at least 1 even when no frame was recorded.
        var _secoesFps=Prof.Report(Math.Max(1,parado.Count+andando.Count));
        Prof.On=profAnterior;
        _medindoFps=false;
        // Sorts the intervals and returns a placeholder for an empty list before any index is
        // read. With 100 frames the 95% value is fr[95]. With one frame, min, max and p95 are all
        // fr[0].
        static string Resumo(List<double> fr,double cpu){if(fr.Count==0)return "sem medicao";fr.Sort();
            double med=0,p95=fr[(int)(fr.Count*0.95)],pior=fr[^1];foreach(double m in fr)med+=m;
            med/=fr.Count;double melhor=fr[0];double cpuMed=cpu/fr.Count;
            // FPS comes from the mean interval, for example 16.7 ms gives 1000/16.7, about 60 FPS.
            return $"de {melhor:0.0} a {pior:0.0} ms, media {med:0.0} ms ({1000.0/med:0} FPS), 95%: {p95:0.0} ms, CPU {cpuMed:0.0} ms [{fr.Count} quadros]";}
        string fim2=Resumo(parado,cpuParado);string andar=Resumo(andando,cpuAndando);
        string som=GraphicsSettings.PassosSom?"com som de passos":"sem som de passos";
        // Bytes divided by 1024³ with integer division, so 17,000,000,000 bytes reports 15 GB. A
        // missing "physical" key reports 0.
        var mem=OS.GetMemoryInfo();long ram=mem.ContainsKey("physical")?mem["physical"].AsInt64()/(1024*1024*1024):0;
        string maquina=$"{RenderingServer.GetVideoAdapterName()} | {ModoGrafico.Atual} | {GraphicsSettings.CurrentRenderer} | {ram} GB | {OS.GetProcessorName()} ({OS.GetProcessorCount()} nucleos) | "+
            $"tela {GetViewport().GetVisibleRect().Size} | escala {GraphicsSettings.EffectiveRenderScale(GetViewport()):0.00} | ultra {GraphicsSettings.UltraLeve} | classico {GraphicsSettings.ModoClassico} | {som}";
        MostrarMensagem("[FPS] Parado: "+fim2);MostrarMensagem("[FPS] Andando: "+andar);
        MostrarMensagem(Lang.T("[FPS] Detalhe gravado no registro do jogo (pasta logs). Mande o arquivo mais novo de la para a staff."));
        Log.Info($"[medirfps] parado {parado.Count} quadros: {fim2}");
        Log.Info($"[medirfps] andando {andando.Count} quadros: {andar}");
        Log.Info($"[medirfps] pc: {maquina}");
        Log.Info($"[medirfps] texturas novas {SpriteTextures.Created-texturasAntes}, coletas {GC.CollectionCount(0)-coletasAntes}, entidades {_entidades.Count}, mapa {Session.MapName}");
        Log.Info($"[medirfps] secoes (media por quadro): {_secoesFps}");
    }

    private async void MedirHud()
    {
            // Mede quanto cada controle da HUD custa em desenhos e tempo de quadro:
            // serve para comparar painéis antes e depois de mudar.
            var vp=GetViewport().GetViewportRid();
            RenderingServer.ViewportSetMeasureRenderTime(vp,true);
            Engine.MaxFps=0;DisplayServer.WindowSetVsyncMode(DisplayServer.VSyncMode.Disabled);
            var todos=new List<CanvasItem>();
            // Subtrees of hidden controls are skipped entirely, so only visible chains are
            // measured.
            Pegar(_hud,0);
            // Controles visíveis da HUD, até dois níveis abaixo das janelas.
            void Pegar(Node no,int nivel){foreach(Node f in no.GetChildren())if(f is CanvasItem ci&&ci.Visible){todos.Add(ci);if(nivel<2)Pegar(f,nivel+1);}}
            // Waits one frame, then reads draw calls, viewport CPU and GPU time, and frame setup
            // time.
            async Task<(double,double,double,double)> Medir()
            {
                await ToSignal(GetTree(),SceneTree.SignalName.ProcessFrame);
                return (RenderingServer.GetRenderingInfo(RenderingServer.RenderingInfo.TotalDrawCallsInFrame),
                    RenderingServer.ViewportGetMeasuredRenderTimeCpu(vp),
                    RenderingServer.ViewportGetMeasuredRenderTimeGpu(vp),
                    RenderingServer.GetFrameSetupTimeCpu());
            }
            var total=await Medir();
            var lista=new List<(double Custo,string Texto)>();
            foreach(CanvasItem ci in todos){
                // Escondendo só este controle, a diferença do mesmo quadro antes e depois isola o seu custo.
                ci.Visible=false;
                var sem=await Medir();
                ci.Visible=true;
                // A nested control is measured while its parent is still visible, and the parent's
                // difference includes its children's cost.
                lista.Add((total.Item1-sem.Item1,$"desenhos {total.Item1-sem.Item1,4:0}  cpu {total.Item2-sem.Item2,5:0.00}  gpu {total.Item3-sem.Item3,5:0.00}  quadro {total.Item4-sem.Item4,5:0.00} ms  {ci.GetParent().Name}/{ci.Name} ({ci.GetType().Name})"));
            }
            // Sorted by draw-call difference, largest first. Only the top 20 are logged.
            lista.Sort((a,b)=>b.Custo.CompareTo(a.Custo));
            Log.Info($"[medirhud] total: desenhos {total.Item1:0} cpu {total.Item2:0.00} gpu {total.Item3:0.00} quadro {total.Item4:0.00} ms");
            foreach(var (_,texto) in lista.GetRange(0,Math.Min(20,lista.Count)))Log.Info("[medirhud] "+texto);
    }

    private async void MedirQuadro()
    {
            // 8 segundos de medição: a média dá o tempo real de um quadro (1000 FPS seriam 1 ms).
            Engine.MaxFps=0;DisplayServer.WindowSetVsyncMode(DisplayServer.VSyncMode.Disabled);
            // Thirty warm-up frames are skipped before the 8-second window starts.
            for(int i=0;i<30;i++)await ToSignal(GetTree(),SceneTree.SignalName.ProcessFrame);
            var quadros=new List<double>();
            double drawCalls=0,objetos=0,scripts=0;
            ulong ate=Time.GetTicksUsec()+8000000;ulong t0=Time.GetTicksUsec();
            while(Time.GetTicksUsec()<ate){
                await ToSignal(GetTree(),SceneTree.SignalName.ProcessFrame);
                ulong t=Time.GetTicksUsec();quadros.Add((t-t0)/1000.0);t0=t;
                drawCalls+=Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame);
                objetos+=Performance.GetMonitor(Performance.Monitor.RenderTotalObjectsInFrame);
                // The TimeProcess monitor is in seconds, so it is scaled to milliseconds before
                // summing.
                scripts+=Performance.GetMonitor(Performance.Monitor.TimeProcess)*1000;
            }
            // The loop always runs at least once, so n is never 0. Elapsed time is now minus (ate
            // − 8 s): ending 5 ms past ate with 500 frames gives 8005/500 = 16.01 ms.
            int n=quadros.Count;double media=(Time.GetTicksUsec()-ate+8000000)/1000.0/n;
            quadros.Sort();
            Log.Info($"[medirquadro] quadros {n} media {media:0.00} ms ({1000.0/media:0} FPS) "+
                $"p95 {quadros[(int)(n*0.95)]:0.00} ms desenhos {drawCalls/n:0} objetos {objetos/n:0} "+
                $"scripts {scripts/n:0.00} ms entidades {_entidades.Count}");
            GetTree().Quit(0);
    }
    
}
