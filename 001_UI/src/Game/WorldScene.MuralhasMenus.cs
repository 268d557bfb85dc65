/*
 * Runs a wall-dodging floor challenge on maps whose name starts with evt_muralha, and handles
 * player, pet and homunculus context menus, party and trade packet handlers, party chat, minimap
 * party markers and a nearest-monster attack. UpdateMuralhas is the per-frame entry point for the
 * challenge. It drains two shared static queues, MuralhaCeleste.Novas for walls and
 * MuralhaCeleste.Comandos for floor commands, into a 20x20 MultiMesh floor covering world cells
 * 14..33 by 10..29. Per-cell state lives in parallel 400-slot arrays indexed x + y * 20.
 * Right-click release or a touch hold opens OpenPlayerMenu, and _onPlayerMenu later acts on the
 * stored _menuTarget.
 */
using System;
using System.Collections.Generic;
using Godot;
using EvneVik.Core;
using EvneVik.Net;
using EvneVik.UI;
using EvneVik.World;

namespace EvneVik.Game;

public partial class WorldScene : Node
{
    private void UpdateMuralhas()
    {
        // True only when a map is loaded and the session map name begins with evt_muralha,
        // ignoring case; a null name counts as empty and fails the test.
        bool ev = _mapa != null && (Session.MapName ?? "").StartsWith("evt_muralha", StringComparison.OrdinalIgnoreCase);
        // Walls are torn down when the Limpar flag is raised or when the player is off an event
        // map; the flag is reset here, so a single request clears the walls only once.
        if (MuralhaCeleste.Limpar || !ev)
        {
            MuralhaCeleste.Limpar = false;
            foreach (var mq in _muralhas)
            {
                if (GodotObject.IsInstanceValid(mq.No))
                {
                    mq.No!.QueueFree();
                }
            }

            _muralhas.Clear();
            // Leaving the event map also drops the pending queues and the floor, so nothing queued
            // earlier can appear on a later event map.
            if (!ev)
            {
                MuralhaCeleste.Novas.Clear();
                MuralhaCeleste.Comandos.Clear();
                if (_mundo != null && GodotObject.IsInstanceValid(_mundo))
                {
                    _mundo.QueueFree();
                }

                _mundo = null;
                return;
            }
        }

        // The height at cell (24,20), the centre of the 20x20 area, is used as the ground level
        // for both the floor and every wall.
        float ar = _mapa!.HeightAt(24, 20);
        UpdateChallengeFloor(ar);
        // Each queued wall is built once and then tracked; Novas is cleared afterwards so no wall
        // is spawned twice.
        foreach (var bj in MuralhaCeleste.Novas)
        {
            SpawnMuralha(bj);
            _muralhas.Add(bj);
        }

        MuralhaCeleste.Novas.Clear();
        if (_muralhas.Count == 0)
        {
            return;
        }

        ulong bd = Time.GetTicksMsec();
        // The loop walks backwards so RemoveAt does not skip the element that slides into the
        // freed slot.
        for (int i = _muralhas.Count - 1; i >= 0; i--)
        {
            var mq = _muralhas[i];
            // Direction is +1 when the wall travels toward higher coordinates and -1 otherwise.
            int? mr = mq.Fim >= mq.Inicio ? 1 : -1;
            // Position is start plus direction times elapsed milliseconds divided by Ms, so Ms is
            // the time per cell. For example, Inicio 0, Fim 19 and Ms 200 give ms = 5 after 1000
            // ms.
            float? ms = mq.Inicio + (float)mr * ((float)(bd - mq.Chegou) / mq.Ms);
            // A wall counts as finished one cell past Fim. Moving up to Fim 19, it ends once ms
            // exceeds 20; moving down to Fim 0, it ends once ms drops below -1.
            bool mt = mr < 0 ? ms < mq.Fim - 1 : ms > mq.Fim + 1;
            if (mt || !GodotObject.IsInstanceValid(mq.No))
            {
                if (GodotObject.IsInstanceValid(mq.No))
                {
                    mq.No!.QueueFree();
                }

                _muralhas.RemoveAt(i);
                continue;
            }

            // Dir 0 or 2 slides the wall along Z at fixed X 14, matching the X-laid blocks built
            // in SpawnMuralha. Other directions slide along X at fixed Z 10, and the +0.5 centres
            // the wall on the cell.
            bool mu = mq.Dir == 0 || mq.Dir == 2;
            mq.No!.Position = mu ? new Vector3(14f, ar, ms.Value + 0.5f) : new Vector3(ms.Value + 0.5f, ar, 10f);
            // SpawnMuralha hides new walls, so they first appear here after being positioned.
            mq.No.Visible = true;
        }
    }

    private void CreateChallengeFloor()
    {
        var mw = new ShaderMaterial { Shader = BuildMuralhaShader(true) };
        // The box is slightly smaller than a cell, which leaves visible gaps. Its 0.35 height is
        // why UpdateChallengeFloor lifts each instance by half of it, 0.175.
        var mx = new BoxMesh { Size = new Vector3(0.94f, 0.35f, 0.94f), Material = mw };
        var eq = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            UseColors = true,
            Mesh = mx,
            InstanceCount = 20 * 20,
        };
        _mundo = new MultiMeshInstance3D { Name = "PisoDoDesafio", Multimesh = eq, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        // The floor is parented to the map root, so it goes away together with the map's scene
        // tree.
        _mapa!.Root!.AddChild(_mundo);
        for (int y = 0; y < 20; y++)
        {
            for (int x = 0; x < 20; x++)
            {
                // The default colours form 2x2 blocks using (x/2) + (y/2)*3, wrapped to the
                // palette. For example, x=5, y=3 gives 2 + 3 = 5, then modulo the palette length.
                _corDoPiso[x + y * 20] = ((x / 2) + ((y / 2) * 3)) % MuralhaCeleste.Cores.Length;
            }
        }

        // Every cell starts in state 0, which is normal, and a redraw is forced so the new
        // MultiMesh gets transforms and colours.
        Array.Clear(_estadoDoPiso);
        _redesenharPiso = true;
    }

    private void UpdateChallengeFloor(float dw)
    {
        if (_mapa?.Root == null)
        {
            return;
        }

        // The floor is rebuilt lazily whenever it is missing, for example after it was freed on
        // leaving the event map.
        if (_mundo == null || !GodotObject.IsInstanceValid(_mundo))
        {
            CreateChallengeFloor();
        }

        // All commands handled in this frame share one timestamp, so deadlines set by K and X in
        // the same batch line up.
        ulong y = Time.GetTicksMsec();
        foreach (var ch in MuralhaCeleste.Comandos)
        {
            ApplyFloorCommand(ch, y);
        }

        if (MuralhaCeleste.Comandos.Count > 0)
        {
            _redesenharPiso = true;
        }

        MuralhaCeleste.Comandos.Clear();
        // Redraws happen only after a command or while some cell is animating, so a static floor
        // costs nothing per frame.
        if (!_redesenharPiso)
        {
            return;
        }

        var mv = _mundo!.Multimesh!;
        bool ai = false;
        // aq flips between 1 and 0 every 90 ms by the parity of y/90. For example, y = 1000 gives
        // 11, which is odd, so aq is 0.
        float aq = y / 90ul % 2ul == 0ul ? 1f : 0f;
        for (int i = 0; i < 20 * 20; i++)
        {
            int dx = i % 20;
            int dy = i / 20;
            // The extra modulo keeps indices set by T commands (digits 0-9) inside the palette.
            var bk = MuralhaCeleste.Cores[_corDoPiso[i] % MuralhaCeleste.Cores.Length];
            // Each instance sits at the centre of its world cell, with its base resting on the
            // ground height dw.
            var mz = new Vector3(14 + dx + 0.5f, dw + 0.175f, 10 + dy + 0.5f);
            var hp = Vector3.One;
            int  yo = _estadoDoPiso[i];
            switch (yo)
            {
                // When the deadline passes, the cell switches to falling from this moment, but it
                // is still drawn flashing during this frame.
                case 1:
                    // ativo — pulsa um branco a cada 90 ms.
                    if (y >= _apagaPisoEm[i])
                    {
                        _estadoDoPiso[i] = 2;
                        _pisoApagandoDesde[i] = y;
                    }

                    bk = bk.Lerp(Colors.White, 0.65f * aq);
                    mz.Y -= 0.04f * aq;
                    ai = true;
                    break;
                case 2:
                    // apagando — sobe e encolhe por 1.2 s.
                    float? fdy = (y - _pisoApagandoDesde[i]) / 1000f;
                    if (fdy > 1.2f)
                    {
                        _estadoDoPiso[i] = 3;
                    }
                    else
                    {
                        // The cell rises by 13.72·t² and shrinks by 0.7 per second down to a 0.05
                        // floor. At t = 1.0 it is 13.72 units up at scale 0.3.
                        mz.Y += 9.8f * fdy.Value * fdy.Value * 1.4f;
                        hp = Vector3.One * Mathf.Max(0.05f, 1f - (fdy.Value * 0.7f));
                        ai = true;
                    }

                    break;
            }

            // A removed cell is drawn at zero scale, which hides it while keeping its instance
            // slot.
            if (_estadoDoPiso[i] == 3)
            {
                hp = Vector3.Zero;
            }

            // Cells where x + y is even are slightly lightened, giving a checkerboard over the
            // colour blocks.
            if ((dx + dy) % 2 == 0)
            {
                bk = bk.Lightened(0.08f);
            }

            mv.SetInstanceTransform(i, new Transform3D(Basis.Identity.Scaled(hp), mz));
            mv.SetInstanceColor(i, bk);
        }

        // Keeps redrawing next frame only if some cell was flashing or falling in this pass.
        _redesenharPiso = ai;
    }

    private void ApplyFloorCommand(string[] ec, ulong ml)
    {
        // ec[0] is read without a length check, so the command array must have at least one
        // element.
        switch (ec[0])
        {
            // T rewrites row Arg(1) from the string in ec[2], one character per column, for up to
            // 20 columns. A digit sets that colour and restores the cell; any other character
            // removes it. For example, "01x" sets columns 0 and 1 to colours 0 and 1, removes
            // column 2, and leaves 3..19 untouched.
            case "T":
                int ta = Arg(1);
                string ts = ec.Length > 2 ? ec[2] : "";
                if (ta < 0 || ta >= 20)
                {
                    return;
                }

                for (int i = 0; i < 20 && i < ts.Length; i++)
                {
                    int bm = i + (ta * 20);
                    if (ts[i] >= '0' && ts[i] <= '9')
                    {
                        _corDoPiso[bm] = ts[i] - '0';
                        _estadoDoPiso[bm] = 0;
                    }
                    else
                    {
                        _estadoDoPiso[bm] = 3;
                    }
                }

                break;
            // R restores every cell, including removed ones, to normal and keeps their colours.
            case "R":
                Array.Clear(_estadoDoPiso);
                break;
            // K makes every normal cell whose colour differs from Arg(1) flash until now plus
            // Arg(2) ms, after which it falls. A negative delay becomes 0.
            case "K":
                int q = Arg(1);
                int r = Arg(2);
                for (int i = 0; i < 400; i++)
                {
                    if (_estadoDoPiso[i] == 0 && _corDoPiso[i] != q)
                    {
                        _estadoDoPiso[i] = 1;
                        _apagaPisoEm[i] = ml + (ulong)Math.Max(0, r);
                    }
                }

                break;
            // D starts the fall at once for every normal or flashing cell whose colour differs
            // from Arg(1).
            case "D":
                int q2 = Arg(1);
                for (int i = 0; i < 400; i++)
                {
                    if (_estadoDoPiso[i] <= 1 && _corDoPiso[i] != q2)
                    {
                        _estadoDoPiso[i] = 2;
                        _pisoApagandoDesde[i] = ml;
                    }
                }

                break;
            // X takes world cell coordinates and subtracts the floor origin (14,10). Cells outside
            // the 20x20 area are ignored, and only a normal cell starts flashing, with an Arg(3)
            // ms delay.
            case "X":
                int mn = Arg(1) - 14;
                int mo = Arg(2) - 10;
                int mp = Arg(3);
                if (mn < 0 || mo < 0 || mn >= 20 || mo >= 20)
                {
                    break;
                }

                int mm = mn + (mo * 20);
                if (_estadoDoPiso[mm] == 0)
                {
                    _estadoDoPiso[mm] = 1;
                    _apagaPisoEm[mm] = ml + (ulong)Math.Max(0, mp);
                }

                break;
        }

        // A missing or non-numeric argument reads as 0.
        int Arg(int n) => n < ec.Length && int.TryParse(ec[n], out int v) ? v : 0;
    }

    private void SpawnMuralha(MuralhaCeleste.Parede bj)
    {
        if (_mapa?.Root == null)
        {
            return;
        }

        // One material is cached per palette colour, so walls sharing a colour share a material.
        // Abs keeps negative ids in range.
        int eu = Math.Abs(bj.Id) % MuralhaCeleste.Cores.Length;
        if (!_muralhaMats.TryGetValue(eu, out ShaderMaterial? mq))
        {
            var ev = MuralhaCeleste.Cores[eu];
            _muralhaMats[eu] = mq = new ShaderMaterial { Shader = BuildMuralhaShader(false) };
            mq.SetShaderParameter("cor", ev);
        }

        var ew = new Node3D { Name = "Muralha" + bj.Id };
        // Every block of this wall shares one mesh and one material.
        var ey = new BoxMesh { Size = new Vector3(0.96f, 1.7f, 0.9f), Material = mq };
        bool mr = bj.Dir == 0 || bj.Dir == 2;
        // Bit i of Mascara puts a block in slot i of the 20-slot wall. For example, mask 5 gives
        // blocks in slots 0 and 2, leaving a gap at slot 1.
        for (int i = 0; i < 20; i++)
        {
            if ((bj.Mascara & (1 << i)) != 0)
            {
                var mz = new MeshInstance3D
                {
                    Mesh = ey,
                    Position = mr ? new Vector3(i + 0.5f, -0.85f, 0f) : new Vector3(0f, -0.85f, i + 0.5f),
                    RotationDegrees = mr ? Vector3.Zero : new Vector3(0f, 90f, 0f),
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                };
                ew.AddChild(mz);
            }
        }

        _mapa.Root.AddChild(ew);
        // UpdateMuralhas moves and frees the wall through this reference. The wall stays hidden
        // until that first update places it.
        bj.No = ew;
        bj.No.Visible = false;
        if (Log.Diag)
        {
            Log.Info($"[muralha] parede {bj.Id} dir {bj.Dir} mascara {bj.Mascara} blocos {ew.GetChildCount(false)} de {bj.Inicio} a {bj.Fim}, {bj.Ms} ms");
        }
    }

    private void SetupPartyHandlers()
    {
        // Party state is reset before handlers are registered, so no data from a previous scene
        // remains.
        Party.Clear();
        // The 32-bit id is read at offset 12. When the 16-bit field at offset 16 equals
        // Entity.Unset, the member is marked offline; otherwise SetPosition gets the string read
        // there, that field, and the 16-bit value at 18.
        _handlers[0x0AE5] = v =>
            {
                uint _lid = BitConverter.ToUInt32(v.Data, 12);
                int _lx = BitConverter.ToUInt16(v.Data, 16);
                if (_lx == Entity.Unset)
                {
                    Party.SetOffline(_lid);
                }
                else
                {
                    Party.SetPosition(_lid, v.ReadStr(16, 80), 0, _lx, BitConverter.ToUInt16(v.Data, 18));
                }
            };
        _handlers[0x0AE4] = OnPartyMemberInfo;
        _handlers[0x080E] = OnPartyMemberHp;
        _handlers[0x0107] = OnPartyMemberPosition;
        _handlers[0x0AB2] = OnPartyMemberAlive;
        _handlers[0x0ABD] = OnPartyMemberLevel;
        _handlers[0x07D8] = OnPartyOptions;
        // The Party and Trade delegates let UI code trigger these scene methods without holding a
        // reference to the scene.
        Party.SetExpShare = on => SetPartyExpShare(on);
        _handlers[0x07FC] = OnPartyLeaderChanged;
        _handlers[0x0105] = OnPartyMemberLeft;
        _handlers[0x00FA] = OnPartyCreated;
        _handlers[0x02C6] = OnPartyInvite;
        _handlers[0x02C5] = OnPartyInviteResult;
        _handlers[0x0109] = OnPartyChat;
        Party.Create = CreateParty;
        Party.Invite = ConvidarParaGrupo;
        Party.Leave = LeaveParty;
        Party.Expel = ExpelPartyMember;
        Party.MakeLeader = ChangePartyLeader;
    }

    private void Enviar(string lr)
    {
        if (string.IsNullOrWhiteSpace(lr))
        {
            return;
        }

        // Outside a party the message only appears locally as a notice, and nothing is sent.
        if (!Party.InParty)
        {
            _hud!.AddChat("Voce nao esta em um grupo.", PartyChatColor, ChatKind.Party);
            return;
        }

        // The message is sent as "Name : text" and converted back from display form to bytes for
        // the wire.
        byte[]? oo = Enc.FromDisplay(Enc.ToDisplay(Session.Current.Name) + " : " + lr);
        // The size given counts 4 leading bytes, the text, and the trailing zero byte written by
        // U8(0).
        var mv = new PacketWriter(0x0108, 4 + oo.Length + 1).U16(0);
        mv.Bytes(oo).U8(0);
        GameClient.Instance.Map?.Send(mv, true);
    }

    private List<(Vector2 At, string What, Texture2D? Face)> GetPartyMarkers()
    {
        var list = new List<(Vector2, string, Texture2D?)>();
        if (!Party.InParty || _mapa == null)
        {
            return list;
        }

        // The local player and offline members are skipped.
        foreach (var p in Party.Members.Values)
        {
            if (p.IsMe || !p.Online)
            {
                continue;
            }

            // A member visible as an entity is placed at its live cell with a head icon.
            if (_entidades.TryGetValue(p.Aid, out Entity? ent))
            {
                list.Add((new Vector2(ent.CellX, ent.CellY), p.Name, HeadIcon.Get(ent.Sex, ent.Hair, ent.HairColor)));
            }
            else if (p.X >= 0 && string.Equals(p.Map.Replace(".gat", ""), _mapa.MapName.Replace(".gat", ""), StringComparison.OrdinalIgnoreCase))
            {
                list.Add((new Vector2(p.X, p.Y), p.Name, null));
            }
        }

        return list;
    }

    private void SetupTradeHandlers()
    {
        _handlers[0x0139] = OnAttackRange;
        // Any trade state left over is ended before the trade handlers are registered.
        Trade.End();
        _handlers[0x01F4] = OnTradeRequest;
        _handlers[0x01F5] = OnTradeStart;
        _handlers[0x00EA] = OnTradeItemAdded;
        _handlers[0x0B42] = OnTradeOtherItem;
        _handlers[0x00EC] = OnTradeLocked;
        _handlers[0x00EE] = OnTradeCancelled;
        _handlers[0x00F0] = OnTradeFinished;
        _handlers[0x00F1] = OnTradeUndo;
        Trade.Request = o => AskTrade(o);
        Trade.Answer = accept => SendTradeAnswer(accept);
        Trade.AddItem = (item, jd) => AddTradeItem(item, jd);
        Trade.AddZeny = z => SetTradeZeny(z);
        Trade.Lock = LockTrade;
        Trade.Cancel = CancelTrade;
        Trade.Commit = CommitTrade;
    }

    private bool HandleRightClick(InputEvent vr)
    {
        // The return value tells the caller whether the event was consumed; anything other than a
        // right button passes through.
        if (vr is not InputEventMouseButton an || an.ButtonIndex != MouseButton.Right)
        {
            return false;
        }

        // Pressing only records the position, because the menu opens on release.
        if (an.Pressed)
        {
            _rmPos = an.Position;
            return false;
        }

        // Shift, a held left button or an active GUI drag suppress the menu.
        if (an.ShiftPressed || Input.IsMouseButtonPressed(MouseButton.Left) || GetViewport().GuiIsDragging())
        {
            return false;
        }

        // A release more than 6 pixels from the press counts as a drag rather than a click.
        if (an.Position.DistanceTo(_rmPos) > 6f)
        {
            return false;
        }

        return OpenPlayerMenu(an.Position);
    }

    private bool OpenPlayerMenu(Vector2 ao)
    {
        var ent = EntidadeEm(ao);
        // The pet and the homunculus are checked first because they are not player entities and
        // would fail the player test below.
        if (ent != null && Pet.Active && Pet.Gid != 0 && ent.Id == Pet.Gid)
        {
            return OpenPetMenu(ao);
        }

        if (ent != null && Homun.Active && Homun.Gid != 0 && ent.Id == Homun.Gid)
        {
            return OpenHomunMenu(ao);
        }

        // Only other players get the player menu; empty ground, the local player, monsters and
        // NPCs return false.
        if (ent == null || ent == _jogador || ent.Kind != EntityKind.Player)
        {
            return false;
        }

        // The popup is created once and reused, and its items are rebuilt on every open.
        if (_playerMenu == null)
        {
            _playerMenu = new PopupMenu();
            _playerMenu.IdPressed += _onPlayerMenu;
            _hud!.AddChild(_playerMenu);
        }

        // The menu callback receives only the item id, so the target's id is kept here and looked
        // up again in _onPlayerMenu.
        _menuTarget = ent.Id;
        _playerMenu.Clear();
        _playerMenu.AddSeparator(ent.Name);
        _playerMenu.AddItem(Lang.T("Sussurrar"), 1);
        _playerMenu.AddItem(Lang.T("Pedir troca"), 2);
        _playerMenu.AddItem(Lang.T("Ver equipamento"), 7);
        // Item ids are the cases handled in _onPlayerMenu, and optional entries appear only when
        // they apply.
        if (!Party.Members.ContainsKey(ent.Id))
        {
            _playerMenu.AddItem(Party.InParty ? Lang.T("Convidar para o grupo") : Lang.T("Criar grupo e convidar"), 3);
        }

        if (_vendingShops.ContainsKey(ent.Id))
        {
            _playerMenu.AddItem(Lang.T("Ver loja"), 4);
        }

        if (Guild.InGuild && Guild.CanInvite)
        {
            _playerMenu.AddItem(Lang.T("Convidar para a guilda"), 5);
        }

        if (!System.Linq.Enumerable.Any(Friends.List.Values, f => f.Aid == ent.Id))
        {
            _playerMenu.AddItem(Lang.T("Adicionar amigo"), 6);
        }

        if (Guild.InGuild && Guild.IsMaster && ent.GuildId != 0 && ent.GuildId != Guild.Id)
        {
            _playerMenu.AddItem(Lang.T("Propor alianca de guilda"), 8);
            _playerMenu.AddItem(Lang.T("Declarar guilda inimiga"), 9);
        }

        // The click is in viewport coordinates, and the popup needs screen coordinates.
        _playerMenu.Position = (Vector2I)(GetViewport().GetScreenTransform() * ao);
        _playerMenu.Popup();
        return true;
    }

    private bool OpenPetMenu(Vector2 ao)
    {
        if (_petMenu == null)
        {
            _petMenu = new PopupMenu();
            _petMenu.IdPressed += OnPetMenu;
            _hud!.AddChild(_petMenu);
        }

        _petMenu.Clear();
        _petMenu.AddSeparator(string.IsNullOrEmpty(Pet.Name) ? Lang.T("Mascote") : Pet.Name);
        _petMenu.AddItem(Lang.T("Ver status do mascote"), 0);
        _petMenu.AddItem(Lang.T("Alimentar"), 1);
        _petMenu.AddItem(Lang.T("Truque"), 2);
        // The check item mirrors Pet.AutoFeed each time the menu opens; OnPetMenu handles the
        // selected ids.
        _petMenu.AddCheckItem(Lang.T("Alimentar sozinho"), 6);
        _petMenu.SetItemChecked(_petMenu.GetItemIndex(6), Pet.AutoFeed);
        if (Pet.Accessory != 0)
        {
            _petMenu.AddItem(Lang.T("Tirar acessorio"), 4);
        }

        if (!Pet.Renamed)
        {
            _petMenu.AddItem(Lang.T("Renomear"), 5);
        }

        _petMenu.AddItem(Lang.T("Voltar ao ovo"), 3);
        _petMenu.Position = (Vector2I)(GetViewport().GetScreenTransform() * ao);
        _petMenu.Popup();
        return true;
    }

    private bool OpenHomunMenu(Vector2 ao)
    {
        if (_homunMenu == null)
        {
            _homunMenu = new PopupMenu();
            _homunMenu.IdPressed += OnHomunMenu;
            _hud!.AddChild(_homunMenu);
        }

        _homunMenu.Clear();
        _homunMenu.AddSeparator(string.IsNullOrEmpty(Homun.Name) ? Lang.T("Homunculo") : Homun.Name);
        _homunMenu.AddItem(Lang.T("Ver status do homunculo"), 0);
        _homunMenu.AddItem(Lang.T("Alimentar"), 1);
        _homunMenu.AddItem(Lang.T("Chamar para perto"), 2);
        _homunMenu.AddCheckItem(Lang.T("Alimentar sozinho"), 3);
        // The check state reflects Homun.AutoFeed when the menu opens; OnHomunMenu handles the
        // selected ids.
        _homunMenu.SetItemChecked(_homunMenu.GetItemIndex(3), Homun.AutoFeed);
        if (!Homun.Renamed)
        {
            _homunMenu.AddItem(Lang.T("Renomear"), 4);
        }

        _homunMenu.AddSeparator();
        _homunMenu.AddItem(Lang.T("Excluir homunculo"), 5);
        _homunMenu.Position = (Vector2I)(GetViewport().GetScreenTransform() * ao);
        _homunMenu.Popup();
        return true;
    }

    private void AttackNearestMonster()
    {
        if (_jogador == null || _jogador.IsDead || GameClient.Instance.Map == null)
        {
            return;
        }

        Entity? target = null;
        float td = float.MaxValue;
        foreach (var ent in _entidades.Values)
        {
            if (ent.Kind != EntityKind.Monster || ent.IsDead)
            {
                continue;
            }

            // Uses Manhattan distance in cells. A tie keeps the first monster found.
            float d2 = Mathf.Abs(ent.CellX - _jogador.CellX) + Mathf.Abs(ent.CellY - _jogador.CellY);
            if (d2 < td)
            {
                td = d2;
                target = ent;
            }
        }

        // Nothing is sent when no living monster exists or an attack is already running.
        if (target == null || AtaqueEmCurso())
        {
            return;
        }

        // The start time and the flag are recorded before the request is sent.
        _atkOnStop = true;
        _actionAt = Time.GetTicksMsec();
        GameClient.Instance.Map.Send(new PacketWriter(0x0437, 7).U32(target.Id).U8(7), false);
    }

    private bool HandleTouch(InputEvent vr)
    {
        switch (vr)
        {
            case InputEventScreenTouch th:
                // A press stores the position and time in seconds; CheckTouchHold polls this to
                // detect a long hold.
                if (th.Pressed)
                {
                    _touchPos = th.Position;
                    _touchAt = Time.GetTicksMsec() / 1000.0;
                    return false;
                }

                // Releasing cancels any pending hold. If the hold already opened a menu, the
                // release is consumed so it does not also act as a tap.
                _touchAt = -1;
                if (_holdFired)
                {
                    _holdFired = false;
                    return true;
                }

                return false;
            case InputEventScreenDrag rp:
                // Dragging more than 18 pixels cancels the hold.
                if (rp.Position.DistanceTo(_touchPos) > 18f)
                {
                    _touchAt = -1;
                }

                return false;
            // Mouse-button events are swallowed while a hold has fired.
            case InputEventMouseButton:
                return _holdFired;
            default:
                return false;
        }
    }

    private void CheckTouchHold()
    {
        if (_touchAt < 0)
        {
            return;
        }

        // The hold must last at least 0.5 seconds.
        if (Time.GetTicksMsec() / 1000.0 - _touchAt < 0.5)
        {
            return;
        }

        // Clearing _touchAt makes the hold fire only once per touch.
        _touchAt = -1;
        if (!OpenPlayerMenu(_touchPos))
        {
            return;
        }

        // The hold counts as fired only when a menu actually opened.
        _holdFired = true;
        if (_jogador != null)
        {
            AttackCell(new Vector2I(Mathf.RoundToInt(_jogador.CellX), Mathf.RoundToInt(_jogador.CellY)));
        }
    }

    private void _onPlayerMenu(long id)
    {
        // If the target has left since the menu opened, the choice is ignored.
        if (!_entidades.TryGetValue(_menuTarget, out Entity? ent))
        {
            return;
        }

        switch (id)
        {
            case 1:
                _hud!.StartWhisper(ent.Name);
                break;
            case 7:
                PedirVerEquipamento(ent.Id);
                break;
            case 8:
                ConfirmDialog.Ask(Lang.T("Alianca"), Lang.F("Propor alianca para a guilda {0}?", ent.GuildName), Lang.T("Propor"), Lang.T("Cancelar"), ok =>
                        {
                            if (ok)
                            {
                                Guild.Alliance?.Invoke(ent.Id);
                            }
                        }, 0);
                break;
            case 9:
                ConfirmDialog.Ask(Lang.T("Guilda inimiga"), Lang.F("Declarar a guilda {0} como inimiga?", ent.GuildName), Lang.T("Declarar"), Lang.T("Cancelar"), ok =>
                        {
                            if (ok)
                            {
                                Guild.Opposition?.Invoke(ent.Id);
                            }
                        }, 0);
                break;
            case 2:
                Trade.Request?.Invoke(ent.Id);
                break;
            // Outside a party, the player is asked for a party name; after creation the target's
            // name is kept in _pendingPartyInvite.
            case 3:
                if (Party.InParty)
                {
                    Party.Invite?.Invoke(ent.Name);
                }
                else
                {
                    string nome = ent.Name;
                    TextPrompt.Ask(Lang.T("Criar grupo"), Lang.T("Nome do grupo"), Lang.T("Ex.: Cacadores"), n =>
                            {
                                if (!string.IsNullOrWhiteSpace(n))
                                {
                                    CreateParty(n.Trim());
                                    _pendingPartyInvite = nome;
                                }
                            }, 23);
                }

                break;
            case 4:
                AbrirMinhaLoja(ent.Id);
                break;
            case 5:
                Guild.InviteByAid?.Invoke(ent.Id);
                break;
            case 6:
                Friends.Add?.Invoke(ent.Name);
                break;
        }
    }

    private void OnAttackRange(Packet vr)
    {
        // When the player asked for another action after this attack began, the attack is stopped
        // rather than walking back into range.
        if (_diagSkill > _actionAt)
        {
            if (Log.Diag)
            {
                Log.Info("[diag] alvo longe, mas o jogador pediu para andar depois: para o ataque em vez de voltar");
            }

            GameClient.Instance.Map?.Send(new PacketWriter(0x0118, 2), false);
            _actorId = 0;
            return;
        }

        // Otherwise the actor id is read at offset 2 and the 16-bit total at offset 14, clamped to
        // at least 1, and the step counters start over.
        _actorId = BitConverter.ToUInt32(vr.Data, 2);
        _castStep = 0;
        _castTotal = Math.Max(1, (int)BitConverter.ToInt16(vr.Data, 14));
        _castStart = 0;
        _castTick = 12;
        _lastCastCell = new Vector2I(-1, -1);
    }
}
