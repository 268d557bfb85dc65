/*
 * Parses a map descriptor from a byte array: references to the ini, ground, altitude and source
 * files, lighting, water and a list of placed objects. Header fields are read or skipped according
 * to the version, and water is stored in the header only before 2.6. The object list is then
 * dispatched by a type id into Models, Lights, Sounds and Effects. Positions, and some sizes, are
 * multiplied by 0.2 while reading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Godot;
using EvneVik.Core;

namespace EvneVik.Formats;

/// <summary>
/// RSW: mapa (referencias de ini/gnd/gat + luz + agua + objetos). Guarda tudo que o
/// renderizador de mapa precisa.
/// </summary>
public sealed class Rsw
{
    /// <summary>
    /// Stored as major&lt;&lt;8|minor and compared against hex literals, so 0x0206 means 2.6.
    /// </summary>
    public int Version;
    public string IniFile, GndFile, GatFile, SrcFile;
    public int LightLongitude = 45, LightLatitude = 45;
    public Vector3 LightDiffuse = Vector3.One;
    public Vector3 LightAmbient = new(.3f, .3f, .3f);
    public float LightOpacity = 1f;
    public RoWater? Water;
    public readonly List<Model> Models = new();
    public readonly List<Light> Lights = new();
    public readonly List<Sound> Sounds = new();
    public readonly List<Effect> Effects = new();

    public static Rsw Load(byte[] data)
    {
        // All four magic bytes are checked; reading then starts right after them.
        if (data.Length < 6 || data[0] != 0x47 || data[1] != 0x52 || data[2] != 0x53 || data[3] != 0x57)
            throw new InvalidDataException("RSW: cabecalho invalido");
        var r = new BinReader(data, 4);
        var rsw = new Rsw();
        int major = r.U8(), minor = r.U8();
        rsw.Version = major << 8 | minor;

        int iniHeaderLen = 0;
        // From 2.5 an int comes first; it is kept only to decide whether models carry an extra
        // byte.
        if (rsw.Version >= 0x0205) iniHeaderLen = r.I32();
        if (rsw.Version >= 0x0202) r.U8();
        rsw.IniFile = r.FixedString(40);
        rsw.GndFile = r.FixedString(40);
        rsw.GatFile = r.FixedString(40);
        if (rsw.Version >= 0x0104) rsw.SrcFile = r.FixedString(40);

        // Versions from 2.6 read no water here and leave Water null.
        if (rsw.Version < 0x0206)
        {
            // ate a 2.5 a agua vem no cabecalho
            var w = new RoWater();
            // Level and wave height are scaled by 0.2, the same factor used for positions, so a
            // stored 100 becomes 20.
            if (rsw.Version >= 0x0103) w.Level = r.F32() * 0.2f;
            if (rsw.Version >= 0x0108) { w.Type = r.I32(); w.WaveHeight = r.F32() * 0.2f; w.WaveSpeed = r.F32(); w.WavePitch = r.F32(); }
            if (rsw.Version >= 0x0109) w.AnimSpeed = r.I32();
            rsw.Water = w;
        }

        if (rsw.Version >= 0x0105)
        {
            rsw.LightLongitude = r.I32(); rsw.LightLatitude = r.I32();
            rsw.LightDiffuse = r.Vec3(); rsw.LightAmbient = r.Vec3();
            if (rsw.Version >= 0x0107) rsw.LightOpacity = r.F32();
        }
        // From 1.6, 16 bytes are skipped.
        if (rsw.Version >= 0x0106) r.Skip(16);

        // From 2.7, a count is read and then 4 bytes per entry are skipped.
        if (rsw.Version >= 0x0207) { int qtd = r.I32(); r.Skip(4 * qtd); }

        // lista de objetos
        int n = r.I32();
        // The loop also stops once fewer than 4 bytes remain, so a short file ends the list before
        // a type id is read.
        for (int i = 0; i < n && r.Remaining >= 4; i++)
        {
            int type = r.I32();
            switch (type)
            {
                case 1: { // MODEL
                    var m = new Model();
                    if (rsw.Version >= 0x0103) { m.Name = r.FixedString(40); m.AnimType = r.I32(); m.AnimSpeed = r.F32(); m.BlockType = r.I32(); }
                    // The extra byte is read only for 2.6 and later when the header length read
                    // earlier is at least 0xba.
                    if (rsw.Version >= 0x0206 && iniHeaderLen >= 0xba) r.U8();
                    if (rsw.Version >= 0x0207) r.I32();
                    m.File = r.FixedString(80);
                    m.Node = r.FixedString(80);
                    // Position and scale are scaled by 0.2, and rotation is kept as read.
                    m.Position = r.Vec3() * 0.2f; m.Rotation = r.Vec3(); m.Scale = r.Vec3() * 0.2f;
                    rsw.Models.Add(m);
                    break;
                }
                // Object initializers run in order, so these reads follow the file's field order.
                case 2: rsw.Lights.Add(new Light { Name = r.FixedString(80), Position = r.Vec3() * 0.2f, Color = r.Vec3(), Range = r.F32() }); break;
                case 3: { // SOUND
                    var s = new Sound
                    {
                        Name = r.FixedString(80), File = r.FixedString(80),
                        Position = r.Vec3() * 0.2f, Volume = r.F32(),
                        Width = r.I32(), Height = r.I32(), Range = r.F32()
                    };
                    if (rsw.Version >= 0x0200) s.Cycle = r.F32();
                    rsw.Sounds.Add(s);
                    break;
                }
                case 4: { // EFFECT
                    // The stored delay is multiplied by 10.
                    var ef = new Effect { Name = r.FixedString(80), Position = r.Vec3() * 0.2f, Id = r.I32(), Delay = r.F32() * 10f };
                    for (int k = 0; k < 4; k++) ef.Params[k] = r.F32();
                    rsw.Effects.Add(ef);
                    break;
                }
                default:
                    // The size of an unknown object is not known, so reading stops and the objects
                    // read so far are returned.
                    Log.Warn($"RSW: tipo de objeto desconhecido {type}, parando leitura");
                    return rsw;
            }
        }
        return rsw;
    }

    public sealed class Model
    {
        public string Name, File, Node;
        public int AnimType, BlockType;
        public float AnimSpeed;
        public Vector3 Position, Rotation, Scale;
    }
    /// <summary>
    /// Color and range have defaults, but a light read from a file always overwrites both.
    /// </summary>
    public sealed class Light { public string Name; public Vector3 Position, Color = Vector3.One; public float Range = 20; }
    public sealed class Sound { public string Name, File; public Vector3 Position; public float Volume, Range, Cycle; public int Width, Height; }
    public sealed class Effect { public string Name; public Vector3 Position; public int Id; public float[] Params = new float[4]; public float Delay; }
}
