/*
 * Runs a batch of scripted test requests once a per-frame countdown, decremented by delta, crosses
 * zero. Each request lives in a static or instance field set elsewhere. The code turns it into a
 * direct action: toggling a HUD window, filling trade state, or building a byte packet for a
 * window to show. Otherwise it creates scene-tree timers that call numbered stage methods at fixed
 * delays, so steps such as guild, mail, social or party flows happen in a set order. Most fields
 * are copied to a local and reset to null, 0, -1 or false when read, so each request fires once; a
 * few are left set and are applied again on any later pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Godot;
using EvneVik.Core;
using EvneVik.Effects;
using EvneVik.Game;
using EvneVik.Resources;
using EvneVik.UI;
using EvneVik.World;

namespace EvneVik.Game
{
    public partial class WorldScene : Node
    {
        private void ProcessarTestes(double delta)
        {
            // A countdown at or below zero means the batch already ran or was never armed, so
            // later frames return here without doing anything.
            if (tempoAteProcessarTestes <= 0d)
                return;
            // Example: with 0.05 left and frames of 0.016, the first frame leaves 0.034 and
            // returns. The fourth frame takes it below zero and falls through, so the body runs
            // exactly once per arming of the countdown.
            tempoAteProcessarTestes -= delta;
            if (tempoAteProcessarTestes > 0d)
                return;

            if (TestAbrirTudo != null)
            {
                // The value is copied and the field cleared before the call, so the request is
                // consumed even if the call throws, and no later pass repeats it.
                string alvo = TestAbrirTudo;
                TestAbrirTudo = null;
                AbrirTudoTeste(alvo);
            }
            if (ListaUsados != null)
            {
                string lista = ListaUsados;
                ListaUsados = null;
                ListarUsadosTeste(lista);
            }
            // TestOpenSkills is not reset, so any later pass reopens the window whenever it has
            // been closed.
            if (TestOpenSkills && !_hud.Skills.Visible)
                _hud.Skills.Toggle();
            if (TestOpenAmigos && !_hud.FriendsWin.Visible)
            {
                TestOpenAmigos = false;
                _hud.FriendsWin.Toggle();
            }
            if (TestLote2 > 0)
            {
                // The lambda captures the local copy, not the field. A read of TestLote2 three
                // seconds later would see the 0 written on the next line.
                int lote = TestLote2;
                TestLote2 = 0;
                // CreateTimer's second argument, true, keeps the timer counting while the tree is
                // paused. Every delayed test in this method is scheduled the same way.
                GetTree().CreateTimer(3d, true, false, false).Timeout += () => TestarLote2(lote);
            }
            if (TestOpenGuilda && !_hud.GuildWin.Visible)
            {
                TestOpenGuilda = false;
                _hud.GuildWin.Toggle();
            }
            if (TestTroca)
            {
                TestTroca = false;
                // Builds a trade entirely on the client side. The other party's offers, zeny and
                // locked flag are set right after Begin, so the trade window has both sides
                // filled.
                Trade.Begin("Visitante", 275);
                Trade.Theirs.Add(new Trade.Offer { ItemId = 501, Amount = 30 });
                Trade.Theirs.Add(new Trade.Offer { ItemId = 1201, Amount = 1 });
                Trade.TheirZeny = 150000L;
                Trade.TheirLocked = true;
                // Offers one unit of each of the first three inventory entries, in dictionary
                // order. With fewer than three items, Mine holds only as many as exist, and with
                // none it stays empty.
                foreach (InvItem item in Inventory.Items.Values)
                {
                    Trade.Mine.Add(new Trade.Offer { ItemId = item.ItemId, Amount = 1, Item = item });
                    if (Trade.Mine.Count >= 3)
                        break;
                }
                Trade.MyZeny = 5000L;
            }
            if (TestExtras != null)
            {
                string extra = TestExtras;
                TestExtras = null;
                // "cego" and "veneno" share one call whose two flags select which overlay is on.
                // Any other text falls to the branches below, and unknown values do nothing.
                if (extra == "cego" || extra == "veneno")
                {
                    _hud.TelaDeEstado.Definir(extra == "cego", extra == "veneno");
                }
                else if (extra == "troca")
                {
                    TrocaRapidaWindow.Alternar();
                }
                else if (extra == "sentir")
                {
                    // Fills a 29-byte buffer by hand at fixed offsets and hands it to SentirWindow
                    // as if it were a received packet.
                    byte[] pacote = new byte[29];
                    EscreverWord(pacote, 0, 396);
                    EscreverWord(pacote, 2, 1002);
                    EscreverWord(pacote, 4, 1);
                    EscreverWord(pacote, 6, 1);
                    pacote[8] = 60;
                    EscreverWord(pacote, 12, 2);
                    EscreverWord(pacote, 14, 3);
                    EscreverWord(pacote, 16, 5);
                    EscreverWord(pacote, 18, 21);
                    // The nine pairs write indices 20 through 28. Index 28 is the last slot of the
                    // 29-byte array, so one more pair would throw IndexOutOfRangeException.
                    foreach ((int indice, int valor) in new (int, int)[] { (0, 25), (1, 100), (2, 150), (3, 175), (4, 100), (5, 100), (6, 100), (7, 100), (8, 100) })
                        pacote[20 + indice] = (byte)valor;
                    SentirWindow.Mostrar(pacote);
                }
            }
            // TestAgencia is never cleared here. The Aberta check is what stops the window from
            // being toggled again on a later pass while it is open.
            if (TestAgencia != null && !AgenciaWindow.Aberta)
            {
                // Only the value "publicar" turns on TestePublicar. The raw string is always
                // passed on as TesteModo.
                AgenciaWindow.TestePublicar = TestAgencia == "publicar";
                AgenciaWindow.TesteModo = TestAgencia;
                AgenciaWindow.Alternar(_hud);
            }
            if (TestOpenSettings)
            {
                TestOpenSettings = false;
                _hud.Settings.Toggle();
                // A group number of 0 or less opens the settings window on its default group.
                if (TestSettingsGrupo > 0)
                    _hud.Settings.AbrirGrupo(TestSettingsGrupo);
            }
            if (TestMemorial != null)
            {
                string memorial = TestMemorial;
                TestMemorial = null;
                long agora = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Both times are Unix seconds computed from the same reading of the clock: one
                // 1739 seconds ahead, one 259 seconds ahead.
                ObterMemorial().Mostrar(memorial, agora + 1739L, agora + 259L);
            }
            if (TestPrevia > 0)
            {
                int previa = TestPrevia;
                TestPrevia = 0;
                // The null-conditional call lets the preview open even when no ShowInfo handler is
                // attached.
                InventoryWindow.ShowInfo?.Invoke(previa, null);
                PreviaWindow.Abrir(_hud, previa);
            }
            if (TestCaptura)
            {
                TestCaptura = false;
                CapturaWindow.Comecar(_hud, "poring", "Poring");
                // Finishing the capture one second after starting it gives the capture window a
                // frame to show its started state first.
                GetTree().CreateTimer(1d, true, false, false).Timeout += FinalizarCapturaTeste;
            }
            if (TestOpenInstancias != null)
            {
                string instancia = TestOpenInstancias;
                TestOpenInstancias = null;
                InstanciasWindow.Alternar(_hud);
                // A numeric value is passed to TesteCriar, and "loja" calls TesteLoja. Any other
                // text only toggles the window.
                if (int.TryParse(instancia, out int numero))
                    InstanciasWindow.TesteCriar(numero);
                else if (instancia == "loja")
                    InstanciasWindow.TesteLoja();
            }
            // -1 is the "no request" marker for the emote, key and equipment tab fields, so tab 0
            // is a valid request.
            if (TestOpenEmotes >= 0)
            {
                int aba = TestOpenEmotes;
                TestOpenEmotes = -1;
                _hud.EmojiWin.AbrirNaAba(aba);
            }
            if (TestOpenTeclas >= 0)
            {
                int aba = TestOpenTeclas;
                TestOpenTeclas = -1;
                _hud.TeclasWin.AbrirNaAba(aba);
            }
            if (TestOpenChar)
            {
                TestOpenChar = false;
                _hud.Character.Toggle();
            }
            // The cart request stays pending until Cart.HasCart is true, so a pass before the cart
            // exists leaves it set.
            if (TestAbrirCarrinho && Cart.HasCart)
            {
                TestAbrirCarrinho = false;
                _hud.CartWin.Toggle();
            }
            if (TestPose != null)
            {
                if (_jogador?.Sprite != null)
                {
                    // The format is "movement,frame[,direction]". For example, "2,5" forces
                    // movement 2 and frame 5 and sets direction 0. The field is not cleared, so
                    // the pose is reapplied on every pass where the sprite exists, and non-numeric
                    // parts throw FormatException from int.Parse.
                    string[] pose = TestPose.Split(',');
                    int direcao = pose.Length > 2 ? int.Parse(pose[2]) : 0;
                    _jogador.Sprite.MovimentoForcado = int.Parse(pose[0]);
                    _jogador.Sprite.Direction = direcao;
                    _jogador.Sprite.ForcedFrame = int.Parse(pose[1]);
                }
            }
            if (TestEquip != null)
            {
                string[] ids = TestEquip.Split(',');
                // Only the first listed id is checked against the inventory. If it is missing, the
                // request stays set for a later pass instead of scheduling anything.
                if (Inventory.FindByItemId(int.Parse(ids[0])) != null)
                {
                    TestEquip = null;
                    for (int i = 0; i < ids.Length; i++)
                    {
                        // itemId is declared inside the loop body, so each lambda keeps its own
                        // id. The delays 0.3 + 0.6 × i give 0.3 s, 0.9 s and 1.5 s for three ids.
                        int itemId = int.Parse(ids[i]);
                        GetTree().CreateTimer(0.3 + 0.6 * i, true, false, false).Timeout += () => EquiparTeste(itemId);
                    }
                }
            }
            if (TestMostrarEquip >= 0)
            {
                int aba = TestMostrarEquip;
                TestMostrarEquip = -1;
                GetTree().CreateTimer(6d, true, false, false).Timeout += () => MostrarEquipTeste(aba);
            }
            if (TestAttackNearest)
            {
                TestAttackNearest = false;
                // Seven seconds gives the scene time to spawn nearby monsters before
                // TestAttackMonster runs.
                GetTree().CreateTimer(7d, true, false, false).Timeout += TestAttackMonster;
            }
            if (TestVend)
            {
                TestVend = false;
                InvItem pocao = Inventory.FindByItemId(501);
                if (pocao != null)
                    Cart.PutIn?.Invoke(pocao, Math.Min(20, pocao.Amount));
                // The cart skill at 1.5 s comes before the vending fill at 3.5 s, so the fill step
                // runs after the skill step.
                GetTree().CreateTimer(1.5, true, false, false).Timeout += TestCartSkill;
                GetTree().CreateTimer(3.5, true, false, false).Timeout += TestVendFill;
            }
            if (TestQuest)
            {
                TestQuest = false;
                GetTree().CreateTimer(6d, true, false, false).Timeout += TestarQuest;
            }
            if (TestRefine)
            {
                TestRefine = false;
                // The refine command at 3 s and the second stage at 5 s give the command two
                // seconds to take effect before RefinoEtapa2 runs.
                GetTree().CreateTimer(3d, true, false, false).Timeout += TestRefineCommand;
                GetTree().CreateTimer(5d, true, false, false).Timeout += RefinoEtapa2;
            }
            if (TestCard)
            {
                TestCard = false;
                GetTree().CreateTimer(4d, true, false, false).Timeout += TestarCarta;
            }
            if (TestCompanion >= 0)
            {
                int companheiro = TestCompanion;
                TestCompanion = -1;
                // All three companion stages share the same copied id. The 3, 7 and 9 second
                // delays set their order.
                GetTree().CreateTimer(3d, true, false, false).Timeout += () => CompanheiroEtapa1(companheiro);
                GetTree().CreateTimer(7d, true, false, false).Timeout += () => CompanheiroEtapa2(companheiro);
                GetTree().CreateTimer(9d, true, false, false).Timeout += CompanheiroEtapa3;
            }
            if (TestMenu)
            {
                TestMenu = false;
                GetTree().CreateTimer(2d, true, false, false).Timeout += MenuEtapa1;
                GetTree().CreateTimer(2.5, true, false, false).Timeout += MenuEtapa2;
            }
            if (TestHelp)
            {
                TestHelp = false;
                GetTree().CreateTimer(2d, true, false, false).Timeout += TestarAjuda;
            }
            if (TestPhoto)
            {
                TestPhoto = false;
                GetTree().CreateTimer(3d, true, false, false).Timeout += TestarFoto;
            }
            if (TestSemHud)
            {
                TestSemHud = false;
                GetTree().CreateTimer(4d, true, false, false).Timeout += HideHud;
            }
            if (TestMedirHud)
            {
                TestMedirHud = false;
                GetTree().CreateTimer(6d, true, false, false).Timeout += MedirHud;
            }
            if (TestAbrirMapa)
            {
                TestAbrirMapa = false;
                AbrirMapaTeste();
            }
            if (TestMedirQuadro)
            {
                TestMedirQuadro = false;
                GetTree().CreateTimer(8d, true, false, false).Timeout += MedirQuadro;
            }
            if (TestMedirAndando)
            {
                TestMedirAndando = false;
                GetTree().CreateTimer(8d, true, false, false).Timeout += TestFPS;
            }
            if (TestBonusEquip)
            {
                TestBonusEquip = false;
                GetTree().CreateTimer(9d, true, false, false).Timeout += TestEquipBonus;
            }
            if (TestRoom != null)
            {
                string sala = TestRoom;
                TestRoom = null;
                // "create" schedules only room creation. Any other value schedules joining at 6 s
                // and then a chat line at 9 s, after the join.
                if (sala == "create")
                {
                    GetTree().CreateTimer(3d, true, false, false).Timeout += CriarSalaTeste;
                }
                else
                {
                    GetTree().CreateTimer(6d, true, false, false).Timeout += EntrarSalaTeste;
                    GetTree().CreateTimer(9d, true, false, false).Timeout += TestChatRoomSay;
                }
            }
            if (TestStates)
            {
                TestStates = false;
                GetTree().CreateTimer(8d, true, false, false).Timeout += TestStatusChanges;
            }
            if (TestMark)
            {
                TestMark = false;
                GetTree().CreateTimer(3d, true, false, false).Timeout += TestCompassMarks;
            }
            if (TestAchievements)
            {
                TestAchievements = false;
                GetTree().CreateTimer(4d, true, false, false).Timeout += TestarConquistas;
            }
            if (TestCasteloTp > 0)
            {
                int castelo = TestCasteloTp;
                TestCasteloTp = 0;
                GetTree().CreateTimer(10d, true, false, false).Timeout += () => TeleportarCastelo(castelo);
            }
            if (TestGuild != null)
            {
                string guilda = TestGuild;
                TestGuild = null;
                // The guild flow runs in five steps at 3, 6, 10, 11 and 14 seconds. Only the
                // second step receives the guild name.
                GetTree().CreateTimer(3d, true, false, false).Timeout += GuildaEtapa1;
                GetTree().CreateTimer(6d, true, false, false).Timeout += () => GuildaEtapa2(guilda);
                GetTree().CreateTimer(10d, true, false, false).Timeout += GuildaEtapa3;
                GetTree().CreateTimer(11d, true, false, false).Timeout += GuildaEtapa4;
                GetTree().CreateTimer(14d, true, false, false).Timeout += TestGuildChat;
            }
            if (TestOpenMail)
            {
                TestOpenMail = false;
                GetTree().CreateTimer(3d, true, false, false).Timeout += CorreioEtapa1;
                GetTree().CreateTimer(5d, true, false, false).Timeout += TestReadFirstMail;
                GetTree().CreateTimer(7d, true, false, false).Timeout += CorreioEtapa3;
            }
            if (TestSocial != null)
            {
                string social = TestSocial;
                TestSocial = null;
                // The social steps fire at 3, 6, 8, 10 and 13 seconds. Steps 1, 2 and 4 get the
                // copied target string, and the others take no argument.
                GetTree().CreateTimer(3d, true, false, false).Timeout += () => SocialEtapa1(social);
                GetTree().CreateTimer(6d, true, false, false).Timeout += () => SocialEtapa2(social);
                GetTree().CreateTimer(8d, true, false, false).Timeout += SocialEtapa3;
                GetTree().CreateTimer(10d, true, false, false).Timeout += () => SocialEtapa4(social);
                GetTree().CreateTimer(13d, true, false, false).Timeout += SocialEtapa5;
            }
            if (TestParty != null)
            {
                string grupo = TestParty;
                TestParty = null;
                GetTree().CreateTimer(3d, true, false, false).Timeout += GrupoEtapa1;
                GetTree().CreateTimer(5d, true, false, false).Timeout += () => GrupoEtapa2(grupo);
                GetTree().CreateTimer(8d, true, false, false).Timeout += TestPartyChat;
            }
            if (TestTradeWith != null)
            {
                string parceiro = TestTradeWith;
                TestTradeWith = null;
                GetTree().CreateTimer(10d, true, false, false).Timeout += () => RequestTradeWith(parceiro);
            }
            if (TestAutoTrade)
            {
                TestAutoTrade = false;
                // The auto-trade test answers confirm dialogs automatically and attaches a
                // TradeWatch that keeps a reference to this scene. Its Tick runs on every
                // Trade.Changed event, with no removal here.
                ConfirmDialog.AutoAnswer = true;
                Trade.Changed += new TradeWatch { Scene = this }.Tick;
            }
            if (TestDie)
            {
                TestDie = false;
                // Respawn is attempted at 28 s and the post-respawn log at 36 s, leaving eight
                // seconds for the respawn to settle.
                GetTree().CreateTimer(28d, true, false, false).Timeout += TestRespawn;
                GetTree().CreateTimer(36d, true, false, false).Timeout += TestLogAfterRespawn;
            }
            if (TestWorldMap)
            {
                TestWorldMap = false;
                _hud.WorldMap.Toggle();
            }
            if (TestDumpMapa != null)
            {
                string destino = TestDumpMapa;
                TestDumpMapa = null;
                WorldMapWindow.Despejar(destino);
            }
            if (TestNumbers)
            {
                TestNumbers = false;
                // The scale is computed once, now, and captured for the heal preview. At a camera
                // distance of 50 it is 60/50 = 1.2; at 200 it is 0.3, clamped to 0.6; at 5 the Max
                // raises the distance to 10, giving 6, which is clamped to 1.6.
                float escala = Mathf.Clamp(60f / Mathf.Max(10f, _camera.Distance), 0.6f, 1.6f);
                // The five number tests fire at 2.0, 2.15, 2.3, 2.35 and 2.4 seconds, so their
                // popups overlap on screen.
                GetTree().CreateTimer(2d, true, false, false).Timeout += TestEntityEffect1234;
                GetTree().CreateTimer(2.15, true, false, false).Timeout += TestEntityEffect5678;
                GetTree().CreateTimer(2.3, true, false, false).Timeout += TestEntityEffect321;
                GetTree().CreateTimer(2.35, true, false, false).Timeout += () => ShowHealPreview(escala);
                GetTree().CreateTimer(2.4, true, false, false).Timeout += TestEntityEffectZero;
            }
            if (TestStorage)
            {
                TestStorage = false;
                // The chat command is sent at once, and the storage contents are checked two
                // seconds later.
                EnviarChat("@storage");
                GetTree().CreateTimer(2d, true, false, false).Timeout += ConferirArmazem;
            }
            if (TestAbrirRoupa != null)
            {
                string roupa = TestAbrirRoupa;
                TestAbrirRoupa = null;
                GetTree().CreateTimer(6d, true, false, false).Timeout += () => AbrirRoupaTeste(roupa);
            }
            if (TestUseItem > 0)
            {
                int itemId = TestUseItem;
                TestUseItem = 0;
                GetTree().CreateTimer(5d, true, false, false).Timeout += () => UsarItemTeste(itemId);
            }
            if (TestBackToChar)
            {
                TestBackToChar = false;
                _hud.BackToCharSelect?.Invoke();
            }
            // Stage 1 sets AutoChar and leaves for character select, and the return skips every
            // later request in this pass. Stage 2 runs only on a later pass of this body, which
            // needs the countdown to be armed again.
            if (TestReentryStage == 1)
            {
                TestReentryStage = 2;
                GameClient.Instance.AutoChar = "0";
                _hud.BackToCharSelect?.Invoke();
                return;
            }
            if (TestReentryStage == 2)
            {
                TestReentryStage = 0;
                _hud.Character.Toggle();
                _hud.InventoryWin.Toggle();
            }
            if (TestAssistenteAba >= 0)
            {
                int aba = TestAssistenteAba;
                TestAssistenteAba = -1;
                GetTree().CreateTimer(6d, true, false, false).Timeout += () => AbrirAssistenteNaAba(aba);
            }
            // TestOpenCharEm holds a delay in seconds rather than a flag. The character window
            // opens after exactly that many seconds.
            if (TestOpenCharEm > 0d)
            {
                double espera = TestOpenCharEm;
                TestOpenCharEm = 0d;
                GetTree().CreateTimer(espera, true, false, false).Timeout += ShowCharacterWindow;
            }
            if (TestEnchant > 0L)
            {
                long encanto = TestEnchant;
                TestEnchant = 0L;
                GetTree().CreateTimer(4d, true, false, false).Timeout += () => EncantarTeste(encanto);
            }
            if (TestMonstroInfo)
            {
                TestMonstroInfo = false;
                // The graphics setting is turned on immediately, and its on-screen result is
                // checked after seven seconds.
                GraphicsSettings.MonstroInfo = true;
                GetTree().CreateTimer(7d, true, false, false).Timeout += ConferirMonstroInfo;
            }
            if (TestSeguir)
            {
                TestSeguir = false;
                GetTree().CreateTimer(6d, true, false, false).Timeout += TestarSeguir;
            }
            if (TestVerEquip)
            {
                TestVerEquip = false;
                // The three equipment-view steps fire at 2.5, 4 and 5.5 seconds.
                GetTree().CreateTimer(2.5, true, false, false).Timeout += TestOwnAccount;
                GetTree().CreateTimer(4d, true, false, false).Timeout += VerEquipEtapa2;
                GetTree().CreateTimer(5.5, true, false, false).Timeout += VerEquipEtapa3;
            }
            if (TestLink > 0)
            {
                int link = TestLink;
                TestLink = 0;
                GetTree().CreateTimer(5d, true, false, false).Timeout += () => TestarLink(link);
            }
            if (TestCargo != null)
            {
                string cargo = TestCargo;
                TestCargo = null;
                GetTree().CreateTimer(6d, true, false, false).Timeout += () => CargoEtapa1(cargo);
                GetTree().CreateTimer(9d, true, false, false).Timeout += LogGuildPosition;
            }
            if (TestPresenca)
            {
                TestPresenca = false;
                GetTree().CreateTimer(6d, true, false, false).Timeout += TestarPresenca;
            }
            if (TestPegar)
            {
                TestPegar = false;
                // pegos is captured by both lambdas, so the ref passed at stage one and at stage
                // four is the same hoisted variable. Any change made in stage one is visible in
                // stage four.
                int pegos = 0;
                GetTree().CreateTimer(5d, true, false, false).Timeout += () => PegarEtapa1(ref pegos);
                // Between the counts, the player walks east at 7 s and picks up an item at 12 s.
                // Stage four at 19 s then sees the count after both.
                GetTree().CreateTimer(7d, true, false, false).Timeout += TestWalkEast;
                GetTree().CreateTimer(12d, true, false, false).Timeout += TestPickUpItem;
                GetTree().CreateTimer(19d, true, false, false).Timeout += () => PegarEtapa4(ref pegos);
            }
            if (TestListar != null)
            {
                // Every name in every mounted GRF archive that contains the filter, ignoring case,
                // is logged through Enc.ToDisplay. This runs synchronously within this frame.
                string filtro = TestListar.ToLowerInvariant();
                TestListar = null;
                foreach (GrfArchive grf in Vfs.Grfs)
                {
                    foreach (string nome in grf.Names)
                    {
                        if (nome.Contains(filtro, StringComparison.OrdinalIgnoreCase))
                            Log.Info("[listar] " + Enc.ToDisplay(nome));
                    }
                }
            }
            if (TestItemInfo > 0)
            {
                int itemId = TestItemInfo;
                TestItemInfo = 0;
                GetTree().CreateTimer(5d, true, false, false).Timeout += () => ShowItemInfo(itemId);
            }
            if (TestOnda != null)
            {
                // The format is "first,second[,effect]". Without a third part, the effect name
                // falls back to "ef_chimto".
                string[] onda = TestOnda.Split(',');
                TestOnda = null;
                int primeiro = int.Parse(onda[0]);
                int segundo = int.Parse(onda[1]);
                string efeito = onda.Length > 2 ? onda[2] : "ef_chimto";
                GetTree().CreateTimer(6d, true, false, false).Timeout += () => TestarOnda(primeiro, segundo, efeito);
            }
            if (TestSerie > 0d)
            {
                double inicio = TestSerie;
                TestSerie = 0d;
                List<(string, Image)> quadros = new List<(string, Image)>();
                string pasta = Path.Combine(Path.GetTempPath(), "valviria-teste");
                // Schedules 24 captures spaced 0.08 s apart, all filling the same list and folder.
                // quadro copies i so each closure keeps its own frame index.
                for (int i = 0; i < 24; i++)
                {
                    int quadro = i;
                    GetTree().CreateTimer(inicio + quadro * 0.08, true, false, false).Timeout += () => CapturarQuadroSerie(quadros, pasta, quadro);
                }
                // 1.92 is 24 × 0.08. Saving at inicio + 2.22 comes after the last capture at
                // inicio + 1.84. For example, with inicio 2, frames run from 2.00 to 3.84 and the
                // save is at 4.22.
                GetTree().CreateTimer(inicio + 1.92 + 0.3, true, false, false).Timeout += () => SalvarSerie(quadros, pasta);
            }
            if (TestPesca != null)
            {
                string pesca = TestPesca;
                TestPesca = null;
                GetTree().CreateTimer(4d, true, false, false).Timeout += () => TestarPesca(pesca);
            }
            if (TestDica > 0)
            {
                int dica = TestDica;
                TestDica = 0;
                GetTree().CreateTimer(5d, true, false, false).Timeout += () => MostrarDicaTeste(dica);
            }
            if (TestSay != null)
            {
                // Lines separated by ';' are spoken one after another, starting from index 0.
                string[] falas = TestSay.Split(';');
                TestSay = null;
                DizerEmSequencia(falas, 0);
            }
            if (TestRepetir != null && TestRepetir.Contains(':'))
            {
                // The format is "seconds:rest". Splitting into at most two parts keeps any further
                // colons inside the second part, so "2.5:a:b" gives "2.5" and "a:b". The invariant
                // culture makes "2.5" parse the same under any system locale.
                string[] repeticao = TestRepetir.Split(':', 2);
                TestRepetir = null;
                // A Timer node with Autostart and its default OneShot of false repeats every
                // WaitTime seconds. Adding it as a child ties its life to this scene.
                Timer fim = new Timer { WaitTime = double.Parse(repeticao[0], CultureInfo.InvariantCulture), Autostart = true };
                AddChild(fim);
                fim.Timeout += () => RepetirTeste(repeticao);
            }
            ProcessarTestesPendentes();
            // TesteAba is not reset here, so each pass that reaches this line schedules another
            // AbrirMercadoTeste.
            if (MercadoWindow.TesteAba >= 0)
                GetTree().CreateTimer(4d, true, false, false).Timeout += AbrirMercadoTeste;
            if (TestEmote >= 0)
            {
                int emote = TestEmote;
                TestEmote = -1;
                // The emote is shown once now and then again every 1.5 s by the repeating child
                // Timer, for as long as the scene lives.
                Timer repetir = new Timer { WaitTime = 1.5, Autostart = true };
                AddChild(repetir);
                repetir.Timeout += () => RepetirEmote(emote);
                if (_jogador != null)
                    ShowEmotion(_jogador, emote);
            }
            if (TestFx != null)
            {
                string[] efeitos = TestFx.Split(',');
                TestFx = null;
                EffectManager.Depurar = true;
                GetTree().CreateTimer(3d, true, false, false).Timeout += () => TestarEfeito(efeitos);
            }
            // Only "x,y" cell values are handled here. A value containing ':' is left untouched by
            // this branch.
            if (TestWalkTo != null && !TestWalkTo.Contains(':'))
            {
                string[] destino = TestWalkTo.Split(',');
                AndarAteCelula(new Vector2I(int.Parse(destino[0]), int.Parse(destino[1])));
                TestWalkTo = null;
            }
            if (TestRaiseStat != null)
            {
                // The log reads the base value at the parsed index before Raise is invoked, giving
                // a before value for comparison. TestRaiseStat is not cleared.
                Log.Info($"[teste] STR antes {CharStats.Base[int.Parse(TestRaiseStat)]} pontos {CharStats.Points}");
                CharStats.Raise?.Invoke(int.Parse(TestRaiseStat));
                GetTree().CreateTimer(1.5, true, false, false).Timeout += ConferirAtributo;
            }
            if (TestOpenInventory && !_hud.InventoryWin.Visible)
                _hud.InventoryWin.Toggle();
            if (TestOpenQuests && !_hud.QuestWin.Visible)
                _hud.QuestWin.Toggle();
            // TestQuestSel is unsigned, and 0 means no request. The field is not reset, so each
            // pass that reaches this line schedules another TestSelectQuest.
            if (TestQuestSel > 0u)
                GetTree().CreateTimer(6d, true, false, false).Timeout += TestSelectQuest;
            if (TestInvSearch != null)
                _hud.InventoryWin.SetSearch(TestInvSearch);
            // The item id string is parsed twice. FindByItemId may return null when the item is
            // not held, and that null is passed to ShowItem.
            if (TestInfoItem != null)
                _hud.ItemInfo.ShowItem(int.Parse(TestInfoItem), Inventory.FindByItemId(int.Parse(TestInfoItem)), false);
            if (TestInfoSkill != null)
            {
                _hud.SkillInfo.Mostrar(int.Parse(TestInfoSkill));
                TestInfoSkill = null;
            }
            if (TestSkillUp != null)
            {
                foreach (string id in TestSkillUp.Split(','))
                    SkillBook.UpgradeSkill?.Invoke(int.Parse(id));
            }
            if (TestUseSkill != null)
            {
                // The format is "skillIdxCount". "28x3" uses skill 28 three times, and "28" uses
                // it once.
                string[] uso = TestUseSkill.Split('x');
                int skillId = int.Parse(uso[0]);
                int vezes = uso.Length > 1 ? int.Parse(uso[1]) : 1;
                // An unknown skill returns before the field is cleared, so the request stays
                // pending for a later pass. Being the last check, the return skips nothing else.
                if (!SkillBook.Skills.ContainsKey(skillId))
                    return;
                TestUseSkill = null;
                int usadas = 0;
                // usadas is hoisted into the closure, so the count passed by ref persists across
                // whatever calls UsarSkillTeste makes with it.
                GetTree().CreateTimer(0.5, true, false, false).Timeout += () => UsarSkillTeste(skillId, vezes, ref usadas);
            }
        }
    }
}
