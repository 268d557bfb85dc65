/*
 * Builds and animates one textured quad from an effect definition. Setup reads the definition's
 * keys once to fix start and end positions, offsets, sizes, angles, alpha, colour and texture
 * source, then creates the mesh with an additive or blended shader. Tick runs each frame: it turns
 * elapsed time into a 0–100 percent of the duration, interpolates each start/end pair with Lerp,
 * and writes texture, tint, size, offset and angle into the shader material. Setup must run before
 * Tick, because Tick uses the mesh and material that Setup creates. Static fields are shared
 * across instances.
 */
using System;
using Godot;
using EvneVik.Core;
using EvneVik.Formats;
using Res = EvneVik.Resources.ResourceCache;

namespace EvneVik.Effects
{



public partial class BillboardEffectNode : EffectNode
{
	/// <summary>
	/// Loaded on the first Setup and then reused by every instance; the overlay test at the end of
	/// Setup picks one of the two for each node.
	/// </summary>
	static Shader _shAdd = null, _shBlend = null;


	readonly EffectDef _d;
	readonly EffPos _src, _dst;
	/// <summary>
	/// Duplicate index that multiplies the *Delta keys, so duplicate 0 gets the base values and
	/// duplicate 3 with sizeDelta 10 gets +30 on every size.
	/// </summary>
	readonly int _dup;


	/// <summary>
	/// In 2D the default size is 100 instead of 1, and x/y movement goes into the shader offset
	/// instead of the mesh position.
	/// </summary>
	readonly bool _is2D;


	MeshInstance3D _mi;
	Texture2D _tex;

	/// <summary>
	/// Start (0) and end (1) values for each axis; Tick interpolates between them by percent.
	/// </summary>
	float _x0, _x1, _y0, _y1, _z0, _z1;
	float _ox0, _ox1, _oy0, _oy1;
	float _sx0 = 1f, _sy0 = 1f, _sx1 = 1f, _sy1 = 1f;
	float _angle, _toAngle;


	Texture2D[] _texList;
	Spr _spr; Act _act;
	float _arc, _retreat;


	float _rotPosX, _rotPosY, _nbRot = 1f, _rotLate;


	float _sparkNumber = 1f;
	/// <summary>
	/// Negative means no phase has been picked yet; Tick picks a random phase on first use.
	/// </summary>
	float _bobFase = -1f; 
	/// <summary>
	/// Pause-cycle state for persistent pauseRand effects: _cicloDe is when the current visible run
	/// starts (negative until first set), and _pausaAte is when the current hidden pause ends.
	/// </summary>
	double _cicloDe = -1, _pausaAte;
	float _alphaMax;


	Color _color;

	/// <summary>
	/// Static so that the values computed for one soul-strike or drain node are reused by later
	/// nodes that skip the computation.
	/// </summary>
	static float _sox, _soy, _sRetreat, _sArc, _sAngle;


	public BillboardEffectNode() { }


	public BillboardEffectNode(EffectDef d, EffPos pos, EffPos other, int dupId, bool is2D)
	{
		_d = d; _src = pos; _dst = other; _dup = dupId; _is2D = is2D;
	}

	static float R(double a, double b) => EffectManager.Rand(a, b);
	
	/// <summary>
	/// Later keys override earlier ones: explicit start/end, then a fixed pos, then one shared
	/// random value, then separate random start and end, then random start or end around a middle.
	/// For example, posxRand 2 puts the same value from [-2,2] at both ends, so the quad does not
	/// move on x.
	/// </summary>
	void AbrirAxis(string ch, out float o0, out float o1)
	{
		o0 = (float)_d.N("pos" + ch + "Start");
		o1 = (float)_d.N("pos" + ch + "End");
		if (_d.Truthy("pos" + ch)) { o0 = o1 = (float)_d.N("pos" + ch); }
		if (_d.Truthy("pos" + ch + "Rand")) { o0 = R(-_d.N("pos" + ch + "Rand"), _d.N("pos" + ch + "Rand")); o1 = o0; }
		if (_d.Truthy("pos" + ch + "RandDiff"))
		{
			o0 = R(-_d.N("pos" + ch + "RandDiff"), _d.N("pos" + ch + "RandDiff"));
			o1 = R(-_d.N("pos" + ch + "RandDiff"), _d.N("pos" + ch + "RandDiff"));
		}
		if (_d.Truthy("pos" + ch + "StartRand"))
		{
			
			double m = _d.N("pos" + ch + "StartRandMiddle");
			o0 = R(m - _d.N("pos" + ch + "StartRand"), m + _d.N("pos" + ch + "StartRand"));
		}
		if (_d.Truthy("pos" + ch + "EndRand"))
		{
			
			double m = _d.N("pos" + ch + "EndRandMiddle");
			o1 = R(m - _d.N("pos" + ch + "EndRand"), m + _d.N("pos" + ch + "EndRand"));
		}
	}

	public override void Setup()
	{
		if (_shAdd == null) _shAdd = GD.Load<Shader>("res://shaders/sprite_add.gdshader");
		if (_shBlend == null) _shBlend = GD.Load<Shader>("res://shaders/sprite_blend.gdshader");

		
		AbrirAxis("x", out _x0, out _x1);
		AbrirAxis("y", out _y0, out _y1);
		AbrirAxis("z", out _z0, out _z1);

		float xo = (float)_d.N("xOffset");
float yo = (float)_d.N("yOffset");
float zo = (float)_d.N("zOffset");
// Replaces the AbrirAxis result with a path between the two points, relative to the source.
// fromSrc runs from the offset to (destination − source) + offset, and toSrc runs the other way.
// The jitter here is symmetric around zero, not centred on a middle value.
if (_d.Truthy("fromSrc") || _d.Truthy("toSrc"))
		{
			float xs = _d.Truthy("posxStartRand") ? R(-_d.N("posxStartRand"), _d.N("posxStartRand")) : 0f;
			float ys = _d.Truthy("posyStartRand") ? R(-_d.N("posyStartRand"), _d.N("posyStartRand")) : 0f;
			float zs = _d.Truthy("poszStartRand") ? R(-_d.N("poszStartRand"), _d.N("poszStartRand")) : 0f;
			float xe = _d.Truthy("posxEndRand") ? R(-_d.N("posxEndRand"), _d.N("posxEndRand")) : 0f;
			float ye = _d.Truthy("posyEndRand") ? R(-_d.N("posyEndRand"), _d.N("posyEndRand")) : 0f;
			float ze = _d.Truthy("poszEndRand") ? R(-_d.N("poszEndRand"), _d.N("poszEndRand")) : 0f;
			float dx = _dst.X - _src.X, dy = _dst.Y - _src.Y, dz = _dst.Z - _src.Z;
			float zStart = (float)_d.N("zOffsetStart"), zEnd = (float)_d.N("zOffsetEnd");
			if (_d.Truthy("fromSrc")) { _x0 = xo + xs; _x1 = dx + xo + xe; _y0 = yo + ys; _y1 = dy + yo + ye; _z0 = zo + zStart + zs; _z1 = dz + zo + zEnd + ze; }
			else { _x0 = dx + xo + xs; _x1 = xo + xe; _y0 = dy + yo + ys; _y1 = yo + ye; _z0 = dz + zo + zStart + zs; _z1 = zo + zEnd + ze; }
		}
		
		_ox0 = (float)_d.N("offsetxStart"); _ox1 = (float)_d.N("offsetxEnd");
		if (_d.Truthy("offsetx")) { _ox0 = _ox1 = (float)_d.N("offsetx"); }
		_oy0 = (float)_d.N("offsetyStart"); _oy1 = (float)_d.N("offsetyEnd");
		if (_d.Truthy("offsety")) { _oy0 = _oy1 = (float)_d.N("offsety"); }
		{
			float unit = _is2D ? 100f : 1f;
			
			_sx0 = _sy0 = _sx1 = _sy1 = unit;
			// Later keys win, so sizeStartX overrides size, sizeX and sizeStart for the x start.
			if (_d.Truthy("size")) { _sx0 = _sy0 = _sx1 = _sy1 = (float)_d.N("size"); }
			if (_d.Truthy("sizeDelta")) { float del = (float)_d.N("sizeDelta") * _dup; _sx0 += del; _sy0 += del; _sx1 += del; _sy1 += del; }
			if (_d.Truthy("sizeStart")) { _sx0 = _sy0 = (float)_d.N("sizeStart"); }
			if (_d.Truthy("sizeEnd")) { _sx1 = _sy1 = (float)_d.N("sizeEnd"); }
			if (_d.Truthy("sizeX")) { _sx0 = _sx1 = (float)_d.N("sizeX"); }
			if (_d.Truthy("sizeY")) { _sy0 = _sy1 = (float)_d.N("sizeY"); }
			if (_d.Truthy("sizeStartX")) _sx0 = (float)_d.N("sizeStartX");
			if (_d.Truthy("sizeStartY")) _sy0 = (float)_d.N("sizeStartY");
			if (_d.Truthy("sizeEndX")) _sx1 = (float)_d.N("sizeEndX");
			if (_d.Truthy("sizeEndY")) _sy1 = (float)_d.N("sizeEndY");
			// Uses a base of 100 in 2D and the size key in 3D, and overwrites all four sizes with
			// one random value.
			if (_d.Truthy("sizeRand")) { float b = (_is2D ? 100f : (float)_d.N("size")) + R(-_d.N("sizeRand"), _d.N("sizeRand")); _sx0 = _sy0 = _sx1 = _sy1 = b; }
			if (_d.Truthy("sizeRandX")) { double mr = _d.Has("sizeRandXMiddle") ? _d.N("sizeRandXMiddle") : 100.0; _sx0 = _sx1 = R(mr - _d.N("sizeRandX"), mr + _d.N("sizeRandX")); }
			if (_d.Truthy("sizeRandY")) { double mg = _d.Has("sizeRandYMiddle") ? _d.N("sizeRandYMiddle") : 100.0; _sy0 = _sy1 = R(mg - _d.N("sizeRandY"), mg + _d.N("sizeRandY")); }
			// Only two-element arrays apply; any other length is ignored.
			var srsx = _d.Arr("sizeRandStartX"); if (srsx != null && srsx.Length == 2) _sx0 = R(srsx[0], srsx[1]);
			var srsy = _d.Arr("sizeRandStartY"); if (srsy != null && srsy.Length == 2) _sy0 = R(srsy[0], srsy[1]);
			var srex = _d.Arr("sizeRandEndX"); if (srex != null && srex.Length == 2) _sx1 = R(srex[0], srex[1]);
			var srey = _d.Arr("sizeRandEndY"); if (srey != null && srey.Length == 2) _sy1 = R(srey[0], srey[1]);
		}
		_angle = (float)_d.N("angle"); _toAngle = (float)_d.N("toAngle");
		if (_d.Truthy("angleDelta"))
		{
			_angle += (float)_d.N("angleDelta") * _dup;
			_toAngle += (float)_d.N("angleDelta") * _dup;
		}
		// Adds 90 minus the path heading: a path along +x (atan2 0) adds 90, and one along +y adds
		// 0. A valid angleRand on the next line replaces this.
		if (_d.Truthy("rotateToTarget")) _angle += 90f - Mathf.RadToDeg(Mathf.Atan2(_y1 - _y0, _x1 - _x0));
		var ar = _d.Arr("angleRand"); if (ar != null && ar.Length == 2) _angle = R(ar[0], ar[1]);
		
		// Puts the path on a ray at _angle, from the inner radius out to the outer radius (default
		// 5). Sine feeds x and cosine feeds y, so angle 0 points along +y.
		if (_d.Truthy("circlePattern"))
		{
			var outer = _d.Arr("circleOuterSizeRand");
			float radO = outer != null && outer.Length == 2 ? R(outer[0], outer[1]) : 5f;
			float radI = (float)_d.N("circleInnerSize");
			float ang = Mathf.DegToRad(_angle);
			
			_x1 = Mathf.Sin(ang) * radO;
			_y1 = Mathf.Cos(ang) * radO;
			_x0 = Mathf.Sin(ang) * radI;
			_y0 = Mathf.Cos(ang) * radI;
		}
		// alphaMax defaults to 1, gains alphaMaxDelta per duplicate, and is clamped to 0–1.
		_alphaMax = Math.Clamp((float)(_d.Has("alphaMax") ? _d.N("alphaMax") : 1.0) + (float)_d.N("alphaMaxDelta") * _dup, 0f, 1f);
		_color = new Color(
			_d.Truthy("red") ? (float)_d.N("red") : 1f,
			_d.Truthy("green") ? (float)_d.N("green") : 1f,
			_d.Truthy("blue") ? (float)_d.N("blue") : 1f, 1f);
		_arc = (float)_d.N("arc");
		_retreat = (float)_d.N("retreat");
		
		bool drain = _d.Truthy("drainPattern");
		// Duplicate 0 of a soul strike picks one of five rings from its start time: StartMs 750
		// with a period of 250 gives ring 3, at 216°. drainPattern instead recomputes for every
		// duplicate with ring dup+1. Each ring moves the start by 2 along its angle and raises
		// retreat by 20% and arc by 10%.
		if (_d.Truthy("soulStrikePattern") || drain)
		{
			if (_dup == 0 || drain)
			{
				
				double per = Math.Max(1, _d.N("duration", 250));
				int ring = drain ? _dup + 1 : (int)Math.Floor((StartMs / per) % 5);
				float ang = ring * 72; 
				
				_sox = Mathf.Cos(Mathf.DegToRad(ang)) * 2f;
				_soy = Mathf.Sin(Mathf.DegToRad(ang)) * 2f;
				_sRetreat = _retreat * (1f + ring * 0.2f) + (drain ? R(0, 2) : 0f);
				_sArc = _arc * (1f + ring * 0.1f) + (drain ? R(0, 2) : 0f);
				_sAngle = ang;
			}
			
			// Nonzero soul-strike duplicates reuse the static values last stored by any node.
			_x0 += _sox; _y0 += _soy;
			_retreat = _sRetreat;
			_arc = _sArc;
			_angle += _sAngle;
		}
		_rotPosX = (float)_d.N("rotatePosX");
		_rotPosY = (float)_d.N("rotatePosY");
		
		_nbRot = _d.Truthy("nbOfRotation") ? (float)_d.N("nbOfRotation") : 1f;
		_rotLate = (float)_d.N("rotateLate") + (float)_d.N("rotateLateDelta") * _dup;
		if (_d.Truthy("sparkNumber")) _sparkNumber = (float)_d.N("sparkNumber");
		else
		{
			var srn = _d.Arr("sparkNumberRand");
			if (srn != null && srn.Length == 2) _sparkNumber = R(srn[0], srn[1]);
		}
		// fileList takes priority over file; both resolve as backslash paths under data\texture.
		var fl = _d.StrArr("fileList");
		if (fl != null && fl.Length > 0)
		{
			_texList = new Texture2D[fl.Length];
			for (int i = 0; i < fl.Length; i++) _texList[i] = EffectTexture(@"data\texture\" + fl[i].Replace('/', '\\'));
		}
		else if (_d.S("file") != null)
		{
			_tex = EffectTexture(@"data\texture\" + _d.S("file").Replace('/', '\\'));
		}
		
		string spriteName = _d.S("spriteName"), absoluteSpriteName = _d.S("absoluteSpriteName");
		// absoluteSpriteName takes priority over spriteName.
		if (spriteName != null || absoluteSpriteName != null)
		{
			string spr = absoluteSpriteName != null
				? absoluteSpriteName.Replace('/', '\\')
				: @"data\sprite\" + Enc.Ko("이팩트") + @"\" + spriteName;
			_spr = Res.GetSpr(spr + ".spr");
			_act = Res.GetAct(spr + ".act");
		}

		// The additive shader is used for blendMode 2 or a 2D overlay, the blend shader otherwise;
		// depth_bias rises 0.05 per zIndex step.
		bool overlay = _d.N("blendMode") == 2 || (_d.Type == "2D" && _d.Truthy("overlay"));
		_mi = NewInstance(UnitQuad, overlay ? _shAdd : _shBlend);
		var mat = (ShaderMaterial)_mi.MaterialOverride;
		mat.SetShaderParameter(SN.De("depth_bias"), 0.8f + (float)_d.N("zIndex") * 0.05f);
		mat.SetShaderParameter(SN.De("folga_do_chao"), _d.Truthy("overlay") ? 1.2f : 0.6f);
		AddChild(_mi);
	}

	/// <summary>
	/// steps is a percent from 0 to 100. Linear: a=0, b=10, steps=50 gives 5. Smooth uses
	/// log10(steps·0.09+1), which is 1 at 100 and about 0.74 at 50, so the movement is front-loaded
	/// but still reaches b.
	/// </summary>
	static float Lerp(float a, float b, float steps, bool smooth)
	{
		if (a == b) return a;
		if (smooth) return (float)Math.Log10(steps * 0.09 + 1) * (b - a) + a;
		return steps * ((b - a) / 100f) + a;
	}

	
	/// <summary>
	/// Rerolls only the AbrirAxis path for the next pause cycle; the fromSrc, circle and
	/// soul-strike adjustments are not reapplied.
	/// </summary>
	void SortearCaminho()
	{
		AbrirAxis("x", out _x0, out _x1);
		AbrirAxis("y", out _y0, out _y1);
		AbrirAxis("z", out _z0, out _z1);
	}

	public override bool Tick(double now)
	{
		// This is the only path that returns false; every other path returns true, even when the
		// quad is hidden.
		if (TimeOver(now)) return false;
		double dt = now - StartMs;
		// A missing or nonpositive EndMs gives a duration of 1000 ms.
		double dur = EndMs > 0 ? EndMs - StartMs : 1000;
		
		// Only persistent effects with a two-element pauseRand alternate between a hidden pause
		// and a visible run; the first pause is measured from StartMs.
		var pausaRand = Persistent ? _d.Arr("pauseRand") : null;
		if (pausaRand != null && pausaRand.Length == 2)
		{
			if (_cicloDe < 0)
			{
				_pausaAte = StartMs + R(pausaRand[0], pausaRand[1]);
				_cicloDe = _pausaAte;
			}
			if (now < _pausaAte) { _mi.Visible = false; return true; }
			dt = now - _cicloDe;
			// When a run ends, the next pause starts from now, a new path is drawn and the quad is
			// hidden.
			if (dt > dur)
			{
				
				_pausaAte = now + R(pausaRand[0], pausaRand[1]);
				_cicloDe = _pausaAte;
				SortearCaminho();
				_mi.Visible = false; 
				return true;
			}
		}
		else if (Persistent && dur > 0 && dt > dur) dt = dt % dur;
		
		// Capped at 100, so a non-persistent effect holds its end state.
		double percent = Math.Min(100, dt / dur * 100);

		// Degrees per percent: 3.6 × 100 gives one full turn per cycle (times _nbRot), while 3.5
		// gives 350°.
		float speed = Persistent ? 3.6f : 3.5f;
		// A positive rotatePosX circles at that radius; each unit of rotateLate shifts the phase
		// by a quarter turn.
		float posX = _rotPosX > 0
			? _rotPosX * Mathf.Cos((float)percent * speed * _nbRot * Mathf.Pi / 180f - _rotLate * Mathf.Pi / 2f) * (_d.Truthy("rotationClockwise") ? -1 : 1)
			: Lerp(_x0, _x1, (float)percent, _d.Truthy("posxSmooth"));
		float posY = _rotPosY > 0
			? _rotPosY * Mathf.Sin((float)percent * speed * _nbRot * Mathf.Pi / 180f - _rotLate * Mathf.Pi / 2f)
			: Lerp(_y0, _y1, (float)percent, _d.Truthy("posySmooth"));
		
		// Overrides rotation and smoothing: the quad follows the linear path, pulled back along
		// its direction by a sine that peaks at 50%, where the pull equals _retreat.
		if (_retreat != 0)
		{
			float nx = Lerp(_x0, _x1, (float)percent, false);
			float ny = Lerp(_y0, _y1, (float)percent, false);
			float dX = _x1 - _x0, dY = _y1 - _y0;
			float dist = Mathf.Sqrt(dX * dX + dY * dY);
			if (dist > 0.001f)
			{
				float pull = Mathf.Sin((float)percent * Mathf.Pi / 100f) * _retreat;
				nx -= dX / dist * pull;
				ny -= dY / dist * pull;
			}
			posX = nx; posY = ny;
		}
		float posZ = Lerp(_z0, _z1, (float)percent, _d.Truthy("poszSmooth"));
		// Adds a sine bump that peaks at 50%.
		if (_arc != 0) posZ += _arc * Mathf.Sin((float)percent * Mathf.Pi / 100f);

		// bobUpDown: sobe/desce suave (senoide de bobMs) depois do percurso.
		if (_d.Has("bobCells"))
		{
			// Uses real time since StartMs, not percent, so the bob keeps going after the percent
			// cap.
			if (_bobFase < 0) _bobFase = R(0, Mathf.Pi * 2);
			posZ += (float)_d.N("bobCells") * Mathf.Sin((float)((now - StartMs) / Math.Max(1, _d.N("bobMs", 6000)) * Math.PI * 2) + _bobFase);
		}
		var local = Vector2.Zero;
		// In 2D, z sets the mesh height and x/y become a shader offset at 35 per unit. In 3D, y
		// maps to the mesh Z and z is negated into Y.
		if (_is2D)
		{
			_mi.Position = new Vector3(0, -posZ, 0);
			
			local = new Vector2(posX * 35f, -posY * 35f);
		}
		else
		{
			_mi.Position = new Vector3(posX, -posZ, posY);
		}
		
		float alpha = _alphaMax;
		// These are exclusive, so fadeIn wins in the first quarter and sparkling applies only when
		// neither fade does. With dur 1000 and dt 100, fadeIn gives 0.4 × alphaMax.
		if (_d.Truthy("fadeIn") && dt < dur / 4) alpha = (float)(dt * _alphaMax / (dur / 4));
		else if (_d.Truthy("fadeOut") && dt > dur * 0.75) alpha = (float)((dur - dt) * _alphaMax / (dur / 4));
		else if (_d.Truthy("sparkling")) alpha = _alphaMax * ((Mathf.Cos((float)percent * 11f * _sparkNumber * Mathf.Pi / 180f) + 1f) / 2f);
		
		// Millisecond fades replace the result above. A persistent node with no pause cycle only
		// fades in from StartMs; otherwise alpha is the smaller of the fade-in ratio and the
		// remaining time over fadeOutMs.
		if (_d.Has("fadeInMs") || _d.Has("fadeOutMs"))
		{
			double fin = Math.Max(1, _d.N("fadeInMs", 1));
			double fout = Math.Max(1, _d.N("fadeOutMs", 1));
			bool fresh = Persistent && _cicloDe < 0;
			double intro = fresh ? now - StartMs : dt;
			double a = intro / fin;
			if (!fresh) a = Math.Min(a, (dur - dt) / fout);
			alpha = _alphaMax * (float)Math.Clamp(a, 0.0, 1.0);
		}
		alpha = Math.Clamp(alpha, 0f, 1f);
		
		bool smooth = _d.Truthy("sizeSmooth");
		float w = Lerp(_sx0, _sx1, (float)percent, smooth);
		float h = Lerp(_sy0, _sy1, (float)percent, smooth);
		// Geometric growth: 10 to 40 gives 20 at 50%.
		if (_d.Truthy("sizeExp") && _sx0 > 0 && _sy0 > 0)
		{
			w = _sx0 * Mathf.Pow(_sx1 / _sx0, (float)percent / 100f);
			h = _sy0 * Mathf.Pow(_sy1 / _sy0, (float)percent / 100f);
		}
		
		float angle = _d.Truthy("rotate") ? (float)percent * ((_toAngle - _angle) / 100f) + _angle : _angle;

		
		if (_d.Truthy("rotateWithCamera")) angle += Manager.CameraYaw();

		Texture2D tex = _tex;
		var size = new Vector2(w, h);
		var offset = new Vector2(
			Lerp(_ox0, _ox1, (float)percent, false),
			Lerp(_oy0, _oy1, (float)percent, false))
			+ local;
		var col = new Color(_color.R, _color.G, _color.B, alpha);
		if (_texList != null && _texList.Length > 0)
		{
			double delay = _d.Has("frameDelay") ? _d.N("frameDelay") : 10;
			// Frames advance every frameDelay ms (default 10) and wrap around.
			tex = _texList[(int)(dt / Math.Max(1, delay)) % _texList.Length];
		}
		// Only the first action is used, and frame 0 unless playSprite is set.
		if (_spr != null && _act != null && _act.Actions.Count > 0)
		{
			
			var ac = _act.Actions[0];
			double delay = _d.Truthy("sprDelay") ? _d.N("sprDelay") : ac.DelayMs;
			int fi = _d.Truthy("playSprite") && ac.Frames.Length > 0
				? (int)(dt / Math.Max(1, delay)) % ac.Frames.Length : 0;
			if (ac.Frames.Length > 0 && ac.Frames[fi].Layers.Length > 0)
			{
				var layer = ac.Frames[fi].Layers[0];
				tex = EvneVik.Render.SpriteTextures.Get(_spr, layer.SprIndex, layer.SprType, null, out var info, false);
				if (info != null)
				{
					
					// Frame dimensions are scaled by the layer scale and w/100 or h/100; a
					// mirrored layer gets a negative width.
					size = new Vector2(
						info.Width * layer.ScaleX * w / 100f * (layer.Mirror ? -1 : 1),
						info.Height * layer.ScaleY * h / 100f);
					offset += new Vector2(layer.X, layer.Y);
					col *= layer.Color;
					
					if (!_d.Truthy("rotateToTarget")) angle += layer.Angle;
				}
			}
		}
		// A missing texture hides the quad but keeps the effect alive.
		if (tex == null)
		{
			_mi.Visible = false;
			return true;
		}
		_mi.Visible = true;
		var mat = (ShaderMaterial)_mi.MaterialOverride;
		mat.SetShaderParameter(SN.De("tex"), tex);
		mat.SetShaderParameter(SN.De("tint"), col);
		mat.SetShaderParameter(SN.De("size_px"), size);
		mat.SetShaderParameter(SN.De("offset_px"), offset);
		mat.SetShaderParameter(SN.De("angle_deg"), angle);
		return true;
	}
}

}
