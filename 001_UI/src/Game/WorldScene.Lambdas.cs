/*
 * Collects small helpers and handlers for the world scene, grouped on a nested class that also
 * declares many static delegate slots typed to match them. The texture helpers are key selectors
 * and byte sums over TexturaAchada entries: they group entries by group, by format, or by a (path,
 * width, height) key, and they measure how many bytes repeated textures take beyond their first
 * copy. The test routines drive shared static subsystems such as Inventory, Guild, Mail, Trade,
 * Storage and ChatRooms, and they log the resulting state. The network helpers build fixed-layout
 * packets with PacketWriter and send them on GameClient.Instance.Map, while the packet handlers
 * pass raw packet data to the Pet, Homun and CharStats parsers. Every send uses Map?., so nothing
 * is sent while no map connection exists. In each PacketWriter call, the second argument equals 2
 * plus the bytes written after it; for example, U32 plus an 8-byte field gives 2 + 4 + 8 = 14.
 */
using System.IO.Compression;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Net;
using EvneVik.Resources;
using EvneVik.World;
using EvneVik.UI;
using EvneVik.Effects;
using System.Collections.Concurrent;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvneVik.Game;

public partial class WorldScene : Node
{
    [System.Serializable]
    private sealed partial class Lambdas
    {
        /// <summary>
        /// Static delegate slots whose signatures match the helper methods below. Each starts as
        /// null until some code assigns it, so callers must check for null or invoke through ?.
        /// before use.
        /// </summary>
        public static System.Func<char, bool> isl;
        public static System.Func<string, string> ism;
        public static System.Func<TexturaAchada, long> isn;
        public static System.Func<TexturaAchada, string> iso;
        public static System.Func<TexturaAchada, long> isp;
        public static System.Func<System.Linq.IGrouping<string, TexturaAchada>, long> isq;
        public static System.Func<TexturaAchada, long> isr;
        public static System.Func<TexturaAchada, string> iss;
        public static System.Func<TexturaAchada, long> ist;
        public static System.Func<System.Linq.IGrouping<string, TexturaAchada>, long> isu;
        public static System.Func<TexturaAchada, long> isv;
        public static System.Func<TexturaAchada, long> isw;
        public static System.Func<TexturaAchada, bool> isx;
        public static System.Func<TexturaAchada, (string, int, int)> isy;
        public static System.Func<System.Linq.IGrouping<(string, int, int), TexturaAchada>, bool> isz;
        public static System.Func<TexturaAchada, long> ita;
        public static System.Func<System.Linq.IGrouping<(string, int, int), TexturaAchada>, long> itb;
        public static System.Action naoAbrirJanela;
        public static System.Action itd;
        public static System.Func<QuestObjective, string> ite;
        public static System.Func<QuestEntry, string> itf;
        public static System.Func<InvItem, bool> itg;
        public static System.Action ith;
        public static System.Action iti;
        public static System.Action itj;
        public static System.Action itk;
        public static System.Func<AchievementState, string> itl;
        public static System.Action itm;
        public static System.Action itn;
        public static System.Action ito;
        public static System.Action itp;
        public static System.Action itq;
        public static System.Func<FriendInfo, string> itr;
        public static System.Action its;
        public static System.Action itt;
        public static System.Action itu;
        public static System.Action itv;
        public static System.Action itw;
        public static System.Action itx;
        public static System.Action ity;
        public static System.Action itz;
        public static System.Action<System.Int32> iua;
        public static System.Func<System.Int32, (string, string)> iub;
        public static System.Action<System.Int32> iuc;
        public static System.Action<System.String> iud;
        public static System.Action<System.Boolean> iue;
        public static System.Action<System.Int32> iuf;
        public static System.Func<System.Int32, System.Boolean> iug;
        public static System.Func<InvItem, bool> iuh;
        public static System.Func<InvItem, int> iui;
        public static Comparison<(double frac, string path)> iuj;
        public static System.Action<Packet> iuk;
        public static System.Action<uint, string> iul;
        public static System.Action<string> ium;
        public static System.Action<string> iun;
        public static System.Func<FriendInfo, bool> iuo;
        public static System.Func<EvolucaoDePet, int> iup;
        public static System.Func<EvolucaoDePet, int> iuq;
        public static System.Func<(int, int), string> iur;
        public static System.Action<System.Boolean> ius;
        public static System.Action<Packet> iut;
        public static System.Func<int, (string, string)> iuu;
        public static System.Action<System.Int32> iuv;
        public static System.Action<System.String> iuw;
        public static System.Action<uint> iux;
        public static System.Action<System.Boolean> iuy;
        public static System.Action<System.Boolean> iuz;
        public static System.Action<Packet> iva;
        public static System.Action<Packet> ivb;
        public static System.Action<Packet> ivc;
        public static System.Action<Packet> ivd;
        public static System.Action<System.Int32> ive;
        public static System.Action<System.String> ivf;
        public static System.Action<System.Boolean> ivg;
        public static System.Action<System.Int32> ivh;
        public static System.Action<uint, int, int> ivi;
        public static System.Action<InvItem> ivj;
        public static System.Action<InvItem, int, bool> ivk;
        public static System.Action ivl;
        public static System.Func<System.Int32, (string, string)> ivm;
        public static System.Func<System.Int32, System.Int32> ivn;
        public static Godot.Node.ChildEnteredTreeEventHandler ivo;
        public static System.Action ivp;
        public static System.Action ivq;
        public static System.Action ivr;
        public static System.Action<Packet> ivs;
        public static System.Action<Packet> ivt;
        public static System.Action<Packet> ivu;
        public static System.Action<System.Int32> ivv;
        public static System.Action<System.Int32> ivw;
        public static System.Action<Packet> ivx;
        public static System.Action<Packet> ivy;
        public static System.Action<Packet> ivz;
        public static System.Action<Packet> iwa;
        public static System.Action<PacketWriter> iwb;
        public static System.Action<PacketWriter> iwc;
        public static System.Func<CharInfo> iwd;
        public static System.Action iwe;
        public static System.Action<System.Boolean> iwf;
        public static System.Action<Packet> iwg;
        public static System.Action<Packet> iwh;
        public static System.Action<Packet> iwi;
        public static System.Action<Packet> iwj;
        public static System.Action<Packet> iwk;
        public static System.Action<System.Int32, System.String> iwl;
        public static System.Action<GuildMember, System.Int32> iwm;
        public static System.Action<Packet> iwn;
        public static System.Action<Packet> iwo;
        public static System.Action<Packet> iwp;
        public static System.Action<Packet> iwq;
        public static System.Action<Packet> iwr;
        public static System.Action<System.Int32> iws;
        public static System.Action<System.Int32> iwt;
        public static System.Action<Packet> iwu;
        public static System.Action<Packet> iwv;
        public static System.Action<Packet> iww;
        public static System.Action<Packet> iwx;
        public static System.Action<Packet> iwy;
        public static System.Action<Packet> iwz;
        public static System.Action<Packet> ixa;
        public static System.Action<Packet> ixb;
        public static System.Action<Packet> ixc;
        public static System.Action ixd;
        public static System.Action<System.String> ixe;
        public static System.Action<System.String> ixf;
        public static System.Action<uint> ixg;
        public static System.Action<System.String> ixh;
        public static System.Action<GuildMember, System.String> ixi;
        public static System.Action<System.String, System.String> ixj;
        public static System.Action<uint> ixk;
        public static System.Action<Packet> ixl;
        public static System.Action<Packet> ixm;
        public static System.Action<Packet> ixn;
        public static System.Action<Packet> ixo;
        public static System.Action<Packet> ixp;
        public static System.Action<InvItem, System.Boolean> ixq;
        public static System.Action ixr;
        public static System.Action<Packet> ixs;
        public static System.Action<Packet> ixt;
        public static System.Action<InvItem> ixu;
        public static System.Action<InvItem> ixv;
        public static System.Action<InvItem> ixw;
        public static System.Action<InvItem, System.Int32> ixx;
        public static System.Action<System.Boolean, System.Collections.Generic.List<(System.Int32 i, System.Int32 a, System.Int32 m)>> ixy;
        public static System.Action<System.Boolean> ixz;
        public static System.Action iya;
        public static System.Action<uint, int> iyb;
        public static System.Action<System.Collections.Generic.List<(System.Int32 id, System.Int32 amount)>> iyc;
        public static System.Action<System.Collections.Generic.List<(System.Int32 id, System.Int32 amount)>> iyd;
        public static System.Comparison<(System.Int32 id, System.Int32 amount)> iye;
        public static System.Action<Packet> iyf;
        public static System.Action<Packet> iyg;
        public static System.Action<Packet> iyh;
        public static System.Action<InvItem> iyi;
        public static System.Action<InvItem> iyj;
        public static System.Action iyk;
        public static System.Action<Packet> iyl;
        public static System.Action<Packet> iym;
        public static System.Func<System.Int32, (string, string)> iyn;
        public static System.Action<Packet> iyo;
        public static System.Action<Packet> iyp;
        public static System.Action iyq;
        public static System.Action<BuscaLojasWindow.Resultado> iyr;
        public static System.Action iys;
        public static System.Action<System.String> iyt;
        public static System.Action<Packet> iyu;
        public static System.Action<Packet> iyv;
        public static System.Action<Packet> iyw;
        public static System.Action<Packet> iyx;
        public static System.Action<Packet> iyy;
        public static System.Action<Packet> iyz;
        public static System.Action<List<(int id, int amount)>> iza;
        public static System.Action<List<(int id, int amount)>> izb;
        public static System.Action izc;
        public static System.Action<Packet> izd;
        public static System.Action ize;
        public static System.Action<int> izf;
        public static System.Action<int> izg;
        public static System.Action izh;
        public static System.Action<Packet> izi;
        public static System.Action<Packet> izj;
        public static System.Action<Packet> izk;
        public static System.Action<bool> izl;
        public static System.Action<int, int> izm;
        public static System.Action<int, List<(int type, int index)>> izn;
        public static System.Action<Packet> izo;
        public static System.Action izp;
        public static System.Action<int, int> izq;
        public static System.Action izr;
        public static System.Action<bool> izs;
        public static System.Action<int> izt;
        public static System.Action<int, int, int> izu;
        public static System.Action izv;
        public static System.Action<Packet> izw;
        public static System.Action<Packet> izx;
        public static System.Func<EvneVik.Net.NetClient> izy;
        public static System.Action<Packet> izz;
        public static System.Action jaa;
        public static System.Predicate<System.Int32> jab;
        public static System.Action jac;
        public static System.Predicate<System.Int32> jad;
        public static System.Action<System.Int32> jae;
        public static System.Action<System.Int32> jaf;
        public static System.Action<System.Int32> jag;
        public static System.Action<Packet> jah;
        public static System.Action<System.Boolean> jai;
        public static System.Action jaj;
        public static System.Action<System.String, System.Int64, System.Collections.Generic.List<(System.Int32 id, System.Int32 amount, System.Int32 refine)>> jak;
        public static System.Action jal;
        public static System.Action jam;
        public static System.Action jan;
        public static System.Action jao;
        public static System.Action<System.Int32> jap;
        public static System.Action<uint> jaq;
        public static System.Action jar;
        public static System.Func<System.Collections.Generic.IEnumerable<InvItem>> jas;
        public static System.Action<Packet> jat;
        public static System.Action<System.String> jau;
        public static System.Action<Packet> jav;
        public static System.Action pedirSkillsDaGuilda;
        public static System.Action<System.Int32> subirSkillDaGuilda;
        public static System.Action cancelarSkillsDaGuilda;
        public static System.Action<System.Int32, System.Collections.Generic.List<(System.Int32 id, System.Int32 amount)>> jaz;
        public static System.Action<Packet> jba;
        public static System.Action<Packet> jbb;
        public static System.Action<Packet> jbc;
        public static System.Action<Packet> jbd;
        public static System.Action<Packet> jbe;
        public static System.Action<Packet> jbf;
        public static System.Action<System.Boolean> jbg;
        public static System.Action<Packet> jbh;
        public static System.Action<System.String> jbi;
        public static System.Action jbj;
        public static System.Action<PartyMember> jbk;
        public static System.Action<PartyMember> jbl;
        public static System.Action<System.Boolean> jbm;
        public static System.Action<Packet> jbn;
        public static System.Action<Packet> jbo;
        public static System.Action<Packet> jbp;
        public static System.Action<System.Boolean> jbq;
        public static System.Action<InvItem, System.Int32> jbr;
        public static System.Action jbs;
        public static System.Action jbt;
        public static System.Action jbu;
        public static System.Action<System.Boolean> jbv;
        public static System.Action<System.String> jbw;
        public static Godot.PopupMenu.IdPressedEventHandler jbx;
        public static System.Action<System.String> jby;
        public static System.Action<System.Boolean> jbz;
        public static Godot.PopupMenu.IdPressedEventHandler jca;
        public static System.Action<Packet> jcb;
        public static System.Action<Packet> jcc;
        public static System.Action<Packet> jcd;
        public static System.Action<Packet> jce;
        public static System.Action<Packet> jcf;
        public static System.Action<Packet> jcg;
        public static System.Action<System.UInt32> jch;
        public static System.Action<System.UInt32, System.Boolean> jci;
        public static System.Action<Packet> jcj;
        public static System.Action<Packet> jck;
        public static System.Action<Packet> jcl;
        public static System.Action<Packet> jcm;
        public static System.Action<Packet> jcn;
        public static System.Action<Packet> jco;
        public static System.Action<System.Int32> jcp;
        public static System.Action<System.Int32, EvneVik.UI.HotkeyEntry> jcq;
        public static System.Func<System.Int32, (string, string)> jcr;
        public static System.Action<System.Int32> jcs;
        public static System.Predicate<EvneVik.Effects.EffectDef> jct;
        public static System.Action<Packet> jcu;
        public static System.Action<Packet> jcv;
        public static System.Action<Packet> jcw;
        public static System.Action<FriendInfo> jcx;
        public static System.Action<Packet> jcy;
        public static System.Action<Packet> jcz;
        public static System.Action<Packet> jda;
        public static System.Action<Packet> jdb;
        public static System.Action<Packet> jdc;
        public static System.Action<Packet> jdd;
        public static System.Action<System.UInt32, System.UInt32> jde;
        public static System.Action<Packet> jdf;
        public static System.Action jdg;
        public static System.Action jdh;
        public static System.Action<MailEntry> jdi;
        public static System.Action<MailEntry> jdj;
        public static System.Action<MailEntry> jdk;
        public static System.Action<MailEntry> jdl;
        public static System.Action<System.String> jdm;
        public static System.Action<System.String> jdn;
        public static System.Action<InvItem, System.Int32> jdo;
        public static System.Action<System.Int32, System.Int32> jdp;
        public static System.Action jdq;
        public static System.Action<System.String, System.UInt32, System.String, System.String, System.Int64> jdr;
        public static System.Predicate<Entity> jds;
        public static System.Action<Packet> jdt;
        public static System.Action<Packet> jdu;
        public static System.Action<Packet> jdv;
        public static System.Action<Packet> jdw;
        public static System.Action<InvItem, System.Int32> jdx;
        public static System.Action<InvItem, System.Int32> jdy;
        public static System.Action<InvItem, System.Int32> jdz;
        public static System.Action<InvItem, System.Int32> jea;
        public static System.Action jeb;
        public static System.Action<Packet> jec;
        public static System.Action<Packet> jed;
        public static System.Action<Packet> jee;
        public static System.Action<InvItem, System.Int32> jef;
        public static System.Action<InvItem, System.Int32> jeg;
        public static System.Func<System.Int32, (string, string)> jeh;
        public static System.Func<System.Int32, (string, string)> jei;
        public static System.Action jej;
        public static System.Action<System.UInt32, System.UInt32, System.Collections.Generic.List<(System.Int32 id, System.Int32 amount)>> jek;
        /// <summary>
        /// Single shared receiver, created when the type is first initialised. The helpers are
        /// instance methods, so any delegate built from them needs an object like this one.
        /// </summary>
        public static readonly WorldScene.Lambdas Instancia = new WorldScene.Lambdas();

        public Lambdas()
        {
        }

        /// <summary>
        /// Keeps the characters in their original order and drops every digit and every '@'; for
        /// example, "ab@12c" becomes "abc". char.IsDigit accepts any Unicode decimal digit, not
        /// only 0-9. A null text makes the LINQ Where call throw.
        /// </summary>
        internal string SemDigitosNemArroba(string text)
        {
            return new string(text.Where(ch => NaoEhDigitoNemArroba(ch)).ToArray());
        }

        internal bool NaoEhDigitoNemArroba(char ch)
        {
            return !char.IsDigit(ch) && ch != '@';
        }

        /// <summary>
        /// Each byte selector below returns the same TamanhoEmBytes. Separate copies exist so that
        /// every grouping, ordering and summing step has its own selector.
        /// </summary>
        internal long BytesDaTextura(TexturaAchada entry)
        {
            return entry.TamanhoEmBytes;
        }

        internal string GrupoDaTextura(TexturaAchada entry)
        {
            return entry.Grupo;
        }

        /// <summary>
        /// Total bytes of one texture group, used to rank groups. Enumerable.Sum over long values
        /// uses checked arithmetic, so a total beyond long.MaxValue throws instead of wrapping.
        /// </summary>
        internal long BytesDoGrupo(System.Linq.IGrouping<string, TexturaAchada> group)
        {
            return group.Sum(entry => BytesParaOrdenarGrupos(entry));
        }

        internal long BytesParaOrdenarGrupos(TexturaAchada entry)
        {
            return entry.TamanhoEmBytes;
        }

        internal long BytesParaSomarGrupo(TexturaAchada entry)
        {
            return entry.TamanhoEmBytes;
        }

        internal string FormatoDaTextura(TexturaAchada entry)
        {
            return entry.Formato;
        }

        /// <summary>
        /// Same summing rule as BytesDoGrupo, but the entries are grouped by texture format instead
        /// of by group.
        /// </summary>
        internal long BytesDoFormato(System.Linq.IGrouping<string, TexturaAchada> group)
        {
            return group.Sum(entry => BytesParaOrdenarFormatos(entry));
        }

        internal long BytesParaOrdenarFormatos(TexturaAchada entry)
        {
            return entry.TamanhoEmBytes;
        }

        internal long BytesParaSomarFormato(TexturaAchada entry)
        {
            return entry.TamanhoEmBytes;
        }

        internal long BytesParaOrdenarMaiores(TexturaAchada entry)
        {
            return entry.TamanhoEmBytes;
        }

        /// <summary>
        /// Joins path and name before the empty test, so the result is true when either of them is
        /// non-empty. A null Textura throws here.
        /// </summary>
        internal bool TemNomeDeRecurso(TexturaAchada entry)
        {
            return !string.IsNullOrEmpty(entry.Textura.ResourcePath + entry.Textura.ResourceName);
        }

        /// <summary>
        /// Dedup key made of path+name with width and height. Two entries fall in one group only
        /// when all three match, so the same resource loaded at two sizes counts as two distinct
        /// textures.
        /// </summary>
        internal (string path, int w, int h) e(TexturaAchada entry)
        {
            return (entry.Textura.ResourcePath + entry.Textura.ResourceName, entry.Largura, entry.Altura);
        }

        /// <summary>
        /// A group counts as repeated only when it holds at least two entries. Count() walks the
        /// grouping to get its size.
        /// </summary>
        internal bool TemRepeticao(System.Linq.IGrouping<(string path, int w, int h), TexturaAchada> g)
        {
            return g.Count() > 1;
        }

        /// <summary>
        /// Skips the first entry and sums the rest, which gives the memory spent beyond one copy.
        /// For example, three entries of 4096 bytes each give 8192.
        /// </summary>
        internal long BytesAMaisDasRepetidas(System.Linq.IGrouping<(string path, int w, int h), TexturaAchada> g)
        {
            return g.Skip(1).Sum(entry => BytesDaRepetida(entry));
        }

        internal long BytesDaRepetida(TexturaAchada entry)
        {
            return entry.TamanhoEmBytes;
        }

        /// <summary>
        /// The body is empty, so invoking it has no effect.
        /// </summary>
        internal void NaoAbrirJanela()
        {
        }

        /// <summary>
        /// Reports a result of true to CapturaWindow.Resultado.
        /// </summary>
        internal void FinalizarCapturaTeste()
        {
            EvneVik.UI.CapturaWindow.Resultado(true);
        }

        /// <summary>
        /// Builds the quest title, a space, then the objective summaries joined by commas, for
        /// example "Title Mob 3/10,Other 0/5". A quest with no objectives yields the title with a
        /// trailing space.
        /// </summary>
        internal string ResumoDaMissao(QuestEntry quest)
        {
            return Quests.Title(quest.Id) + " " + string.Join(",", quest.Objectives.Select(objective => ResumoDoObjetivo(objective)));
        }

        internal string ResumoDoObjetivo(QuestObjective objective)
        {
            // Formats one objective as name, space, killed/total, for example "Mob 3/10".
            return objective.MobName + " " + objective.Killed.ToString() + "/" + objective.Total.ToString();
        }

        /// <summary>
        /// Matches only items whose ItemId is exactly 1201.
        /// </summary>
        internal bool EhFaca(InvItem item)
        {
            return item.ItemId == 1201;
        }

        /// <summary>
        /// Looks up an inventory item with id 4001. When none is held, or when UseCard has no
        /// handler, nothing happens.
        /// </summary>
        internal void TestarCarta()
        {
            InvItem card = Inventory.FindByItemId(4001);
            if (card != null)
            {
                Inventory.UseCard?.Invoke(card);
            }
        }

        internal void ConferirCompanheiros()
        {
            // Writes pet and homunculus state on one log line. Homun.Skills must be non-null for
            // the Count to work.
            EvneVik.Core.Log.Info($"[teste] pet {Pet.Active} '{Pet.Name}' gid {Pet.Gid} fome {Pet.Hunger} | homun {Homun.Active} '{Homun.Name}' gid {Homun.Gid} hp {Homun.Hp}/{Homun.MaxHp} skills {Homun.Skills.Count}");
        }

        internal void CriarSalaTeste()
        {
            // Calls the room-creation handler with fixed arguments. The ?. skips the call when no
            // handler is set.
            ChatRooms.Create?.Invoke("Vendo pocoes baratas!", 10, true, "");
        }

        internal void EntrarSalaTeste()
        {
            // Joins whichever room the enumeration yields first and returns straight away, so at
            // most one join request is made. When ByOwner is empty, nothing happens.
            foreach (ChatRoomInfo room in ChatRooms.ByOwner.Values)
            {
                ChatRooms.Join?.Invoke(room.Id, "");
                return;
            }
        }

        internal string ResumoDaConquista(AchievementState achievement)
        {
            // Appends "*" to the title of completed achievements only.
            return Achievements.Title(achievement.Id) + (achievement.Completed ? "*" : "");
        }

        internal void CriarGuildaTeste()
        {
            // Asks for a guild to be created only while the player is not already in one.
            if (!Guild.InGuild)
            {
                Guild.Create?.Invoke("Akatsuki");
            }
        }

        internal void EnviarEmblemaTeste()
        {
            if (Guild.IsMaster)
            {
                Image image = Image.LoadFromFile(ProjectSettings.GlobalizePath("res://icon.png"));
                if (image != null)
                {
                    Guild.UploadEmblem?.Invoke(Guild.MakeEmblem(image));
                }
            }
        }

        internal void ConferirGuilda()
        {
            // Logs whether an emblem exists as a true/false value rather than logging the emblem
            // itself.
            EvneVik.Core.Log.Info($"[teste] guilda '{Guild.Name}' id {Guild.Id} membros {Guild.Members.Count} emblema {Guild.Emblem != null}");
        }

        internal void ConferirCartaDoCorreio()
        {
            // FirstOrDefault gives null on an empty inbox. The ?. operators then make each logged
            // value empty instead of throwing.
            MailEntry mail = Mail.Inbox.FirstOrDefault();
            EvneVik.Core.Log.Info($"[teste] corpo '{mail?.Body}' zeny {mail?.Zeny} itens {mail?.Items.Count}");
        }

        internal void AnexarPocoesTeste()
        {
            // Attaches 2 units of item 501, and only when that item is in the inventory.
            InvItem item = Inventory.FindByItemId(501);
            if (item != null)
            {
                Mail.AttachItem?.Invoke(item, 2);
            }
        }

        internal void ConferirAmigos()
        {
            // Logs the friend count, then each friend as a name followed by + or -, joined by
            // commas.
            EvneVik.Core.Log.Info($"[teste] amigos {Friends.List.Count}: {string.Join(",", Friends.List.Values.Select(friend => ResumoDoAmigo(friend)))}");
        }

        internal string ResumoDoAmigo(FriendInfo friend)
        {
            // Name plus "+" when online and "-" when offline, for example "Ana+".
            return friend.Name + (friend.Online ? "+" : "-");
        }

        internal void CriarGrupoTeste()
        {
            Party.Create?.Invoke("GrupoTeste");
        }

        internal void OferecerNaTrocaTeste()
        {
            // Adds 2 units of item 501 only when it is held. The 7 zeny offer is added in every
            // case, even when the item is missing.
            InvItem item = Inventory.FindByItemId(501);
            if (item != null)
            {
                Trade.AddItem?.Invoke(item, 2);
            }
            Trade.AddZeny?.Invoke(7L);
        }

        internal void TravarTrocaTeste()
        {
            // Calls the trade lock handler when one is set.
            Trade.Lock?.Invoke();
        }

        internal void ConfirmarTrocaTeste()
        {
            // Committed is set before Commit runs, so the handler already sees the flag as true.
            Trade.Committed = true;
            Trade.Commit?.Invoke();
        }

        internal void GuardarPocoesTeste()
        {
            InvItem item = Inventory.FindByItemId(501);
            if (item != null)
            {
                // Puts 3 units of item 501 into storage when that item is held.
                Storage.PutIn?.Invoke(item, 3);
            }
        }

        internal void AbrirMercadoTeste()
        {
            // Opens the market window through its static Abrir call.
            EvneVik.UI.MercadoWindow.Abrir();
        }

        internal void ConferirAtributo()
        {
            // Parses TestRaiseStat as an integer index into Base and Need. A non-numeric value
            // makes int.Parse throw FormatException, and an index outside the arrays throws as
            // well.
            EvneVik.Core.Log.Info($"[teste] depois {CharStats.Base[int.Parse(WorldScene.TestRaiseStat)]} pontos {CharStats.Points} need {CharStats.Need[int.Parse(WorldScene.TestRaiseStat)]}");
        }

        /// <summary>
        /// The body is empty, so the call has no effect. The same holds for B, both a/A overloads
        /// that take a string or a bool, and b below.
        /// </summary>
        internal void A(int value)
        {
        }

        /// <summary>
        /// Maps 9001 and 9002 to their own names and every other id to the default name. The second
        /// value is always "Nivel 1"; for example, a(1234) returns ("Ovo de Fabre", "Nivel 1").
        /// </summary>
        internal (string, string) a(int itemId)
        {
            string name;
            switch (itemId)
            {
                case 9001:
                    name = "Ovo de Poring";
                    break;
                case 9002:
                    name = "Ovo de Lunatico";
                    break;
                default:
                    name = "Ovo de Fabre";
                    break;
            }
            return (name, "Nivel 1");
        }

        internal void B(int value)
        {
        }

        internal void a(string value)
        {
        }

        internal void A(bool value)
        {
        }

        internal void b(int value)
        {
        }

        internal bool TemNoInventario(int itemId)
        {
            // The id is stored on a ProcuraDeItem object whose method serves as the Any predicate.
            // The search stops at the first match, and an empty inventory returns false.
            WorldScene.ProcuraDeItem match = new WorldScene.ProcuraDeItem();
            match.IdDoItem = itemId;
            return Inventory.Items.Values.Any(match.EhOItemProcurado);
        }

        internal bool EhUsavel(InvItem item)
        {
            return item.IsUsable;
        }

        internal int IdDoItem(InvItem item)
        {
            return item.ItemId;
        }

        /// <summary>
        /// Swaps the operands to sort in descending order. For left 0.2 and right 0.7,
        /// 0.7.CompareTo(0.2) is 1, so 0.7 comes first. double.CompareTo ranks NaN below every
        /// number, so NaN entries sort last.
        /// </summary>
        internal int MaiorFracaoPrimeiro((double frac, string path) left, (double frac, string path) right)
        {
            return right.frac.CompareTo(left.frac);
        }

        internal void OnChatRoomRoleChange(Packet packet)
        {
            // Reads a uint at offset 2, and a value of 0 marks the new owner. The name comes from
            // the 24-byte fixed field at offset 6.
            bool isOwner = System.BitConverter.ToUInt32(packet.Data, 2) == 0u;
            string name = EvneVik.Core.Enc.ToDisplay(new EvneVik.Core.BinReader(packet.Data, 6).FixedString(24));
            // Gives the named member the new flag. When the change grants ownership, it also
            // clears the flag on every other member, so at most one member stays flagged from that
            // change.
            for (int i = 0; i < ChatRooms.Members.Count; i++)
            {
                (string, bool) member = ChatRooms.Members[i];
                // The members are tuples, which are value types, so each change is written back by
                // index; editing the copy alone would leave the list unchanged.
                if (member.Item1 == name)
                {
                    ChatRooms.Members[i] = (member.Item1, isOwner);
                }
                else if (isOwner && member.Item2)
                {
                    ChatRooms.Members[i] = (member.Item1, false);
                }
            }
            // Notifies once, after all members are updated, so listeners never see a half-applied
            // change.
            ChatRooms.Notify();
        }

        internal void JoinChatRoom(uint roomId, string password)
        {
            // A null password becomes "" before NameBytes pads or cuts it into an 8-byte field
            // after the 4-byte room id.
            GameClient.Instance.Map?.Send(new PacketWriter(217, 14).U32(roomId).Bytes(WorldScene.NameBytes(password ?? "", 8)), false);
        }

        internal void KickFromChatRoom(string name)
        {
            // The 24-byte name field is the only payload.
            GameClient.Instance.Map?.Send(new PacketWriter(226, 26).Bytes(WorldScene.NameBytes(name, 24)), false);
        }

        internal void GiveChatRoomOwner(string name)
        {
            // Writes a 4-byte zero ahead of the 24-byte name.
            GameClient.Instance.Map?.Send(new PacketWriter(224, 30).U32(0u).Bytes(WorldScene.NameBytes(name, 24)), false);
        }

        internal bool EstaOnline(FriendInfo friend)
        {
            return friend.Online;
        }

        internal int OvoDaEvolucao(EvolucaoDePet entry)
        {
            return entry.Ovo;
        }

        internal int a(EvolucaoDePet entry)
        {
            return entry.Ovo;
        }

        internal string ResumoDoItemPedido((int, int) i)
        {
            // Formats as "display name, held amount/required amount"; with 2 held of 5 required it
            // shows "name 2/5". An item not held counts as 0.
            return $"{EvneVik.Data.ItemDb.DisplayName(i.Item1, true)} {Inventory.FindByItemId(i.Item1)?.Amount ?? 0}/{i.Item2}";
        }

        internal void DerrubarTodosSeConfirmado(bool confirmed)
        {
            // Sends the header-only packet only when the player confirmed. A false argument sends
            // nothing.
            if (confirmed)
            {
                GameClient.Instance.Map?.Send(new PacketWriter(206, 2), false);
            }
        }

        internal void OnPetInfo(Packet packet)
        {
            // Hands the whole packet buffer, header included, to the parser.
            Pet.ParseInfo(packet.Data);
        }

        internal (string, string) c(int itemId)
        {
            // Returns the item's display name and an empty second string.
            return (EvneVik.Data.ItemDb.DisplayName(itemId, true), "");
        }

        internal void PetMenu(int value)
        {
            // One byte of payload carries the chosen menu value.
            GameClient.Instance.Map?.Send(new PacketWriter(417, 3).U8(value), false);
        }

        internal void PetRename(string name)
        {
            GameClient.Instance.Map?.Send(new PacketWriter(421, 26).Bytes(WorldScene.NameBytes(name, 24)), false);
        }

        internal void PetCapture(uint id)
        {
            GameClient.Instance.Map?.Send(new PacketWriter(415, 6).U32(id), false);
        }

        internal void PetAutoFeed(bool enabled)
        {
            // This packet and HomunAutoFeed use the same packet id and layout. Only the first U32
            // differs (2 here, 3 there), and the second U32 is 1 or 0 from the flag.
            GameClient.Instance.Map?.Send(new PacketWriter(728, 10).U32(2u).U32(enabled ? 1u : 0u), false);
        }

        internal void HomunAutoFeed(bool enabled)
        {
            GameClient.Instance.Map?.Send(new PacketWriter(728, 10).U32(3u).U32(enabled ? 1u : 0u), false);
        }

        internal void OnHomunParam(Packet packet)
        {
            Homun.ParseParam(packet.Data);
        }

        internal void OnHomunState(Packet packet)
        {
            Homun.ParseState(packet.Data);
        }

        internal void OnHomunSkills(Packet packet)
        {
            Homun.ParseSkills(packet.Data);
        }

        internal void OnHomunSkillUpdate(Packet packet)
        {
            Homun.ParseSkillUpdate(packet.Data);
        }

        internal void HomunMenu(int value)
        {
            // A 2-byte zero comes before the one-byte menu value.
            GameClient.Instance.Map?.Send(new PacketWriter(557, 5).U16(0).U8(value), false);
        }

        internal void HomunRename(string name)
        {
            GameClient.Instance.Map?.Send(new PacketWriter(561, 26).Bytes(WorldScene.NameBytes(name, 24)), false);
        }

        internal void HomunFollow(bool value)
        {
            // The bool argument is not read, and the packet carries only Homun.Gid. Nothing is
            // sent while Gid is 0.
            if (Homun.Gid != 0u)
            {
                GameClient.Instance.Map?.Send(new PacketWriter(564, 6).U32(Homun.Gid), false);
            }
        }

        internal void SubirSkill(int value)
        {
            // Sends the skill id as a 2-byte value.
            GameClient.Instance.Map?.Send(new PacketWriter(274, 4).U16(value), false);
        }

        internal void HomunUseSkill(uint targetId, int skillId, int level)
        {
            // The wire order is level, skill id, then target, which differs from the parameter
            // order.
            GameClient.Instance.Map?.Send(new PacketWriter(1080, 10).U16(level).U16(skillId).U32(targetId), false);
        }

        internal void RefineSelectItem(InvItem item)
        {
            // Identifies the item by its inventory Index rather than by its ItemId.
            GameClient.Instance.Map?.Send(new PacketWriter(2721, 4).U16(item.Index), false);
        }

        internal void RefineItem(InvItem item, int value, bool flag)
        {
            // The (uint) cast wraps negative values, so -1 is sent as 4294967295. The flag is sent
            // as the byte 1 or 0.
            GameClient.Instance.Map?.Send(new PacketWriter(2723, 9).U16(item.Index).U32((uint)value).U8(flag ? 1 : 0), false);
        }

        internal void RefineClose()
        {
            // Header-only packet with no payload.
            GameClient.Instance.Map?.Send(new PacketWriter(2724, 2), false);
        }

        internal (string, string) e(int index)
        {
            // Caps the item-database slot count to the range 0 to Cards.Length, and a missing
            // database entry counts as 0 slots. Free slots are the zero card ids within that
            // range.
            InvItem item = Inventory.Items[index];
            int slots = Math.Clamp(EvneVik.Data.ItemDb.Get(item.ItemId)?.Slots ?? 0, 0, item.Cards.Length);
            int free = 0;
            for (int i = 0; i < slots; i++)
            {
                if (item.Cards[i] == 0)
                {
                    free++;
                }
            }
            // Shows at least 1. For example, slots 4 with cards [4001,0,0,0] gives 3, and an item
            // with 0 slots is still shown as 1.
            free = Math.Max(1, free);
            return (WorldScene.SlotName(item), EvneVik.Core.Lang.F("{0} slot(s) livre(s)", new object[] { free }));
        }

        internal int IdNoIndice(int index)
        {
            // Returns 0 when no item exists at the index, so callers receive 0 rather than an
            // exception.
            if (!Inventory.Items.TryGetValue(index, out InvItem item))
            {
                return 0;
            }
            return item.ItemId;
        }

        internal void AoEntrarFilhoClima(Godot.Node node)
        {
            // Handles a child entering the tree. Only GeometryInstance3D nodes change: a
            // render-layer mask of 2 puts them on the second layer alone. The node's own
            // descendants are left unchanged.
            if (node is GeometryInstance3D geometry)
            {
                geometry.Layers = 2u;
            }
        }

        internal void Renascer()
        {
            // This packet and VoltarSelecao share the same packet id. The single byte decides the
            // action: 0 here, 1 there.
            GameClient.Instance.Map?.Send(new PacketWriter(178, 3).U8(0), false);
        }

        internal void PedirReviverComToken()
        {
            // Header-only packet with no payload.
            GameClient.Instance.Map?.Send(new PacketWriter(658, 2), false);
        }

        internal void VoltarSelecao()
        {
            GameClient.Instance.Map?.Send(new PacketWriter(178, 3).U8(1), false);
        }

        /// <summary>
        /// The body is empty, so a packet routed here is dropped.
        /// </summary>
        internal void D(Packet packet)
        {
        }

        internal void OnCoupleStatus(Packet packet)
        {
            // Passes the raw packet data to CharStats.ParseCouple.
            CharStats.ParseCouple(packet.Data);
        }
    }
}
