/*
 * Implements the built-in procs and operators for matrix, icon and sound values, plus the << and
 * >> forms for save files and files. TryMatrixMethod is the core: each matrix operation reads
 * components a–i as numbers, with missing ones read as 0. Every operation except Interpolate
 * writes its result back into the receiving value and returns that value. InvertMatrixCopy and
 * MatrixOrVectorArithmetic build on it by running Invert, Add, Subtract or Multiply on the value
 * the "matrix" builtin returns, while vector operators go to EvaluateVectorBinary. The Try*
 * methods return false when the receiver has the wrong type or the method name is unknown, so a
 * caller can fall through to other handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace codelanguage {
	public static partial class BuiltinProcs {

		/// <summary>
		/// Returns true whenever the method name is handled, even if the arguments were unusable;
		/// the result is then the unchanged matrix, or null for Turn without arguments.
		/// </summary>
		public static bool TryMatrixMethod(CraftValue matrix, string method, List<CraftValue> args, out CraftValue result) {
			result = CraftValue.Null();
			if (!IsInstanceOfType(matrix, "/matrix")) return false;

			// Unset components read as 0, so a matrix lacking i behaves as if i were 0.
			double num(string n) => matrix.GetVar(n)?.ToNumber() ?? 0;
			void set(string n, double v) => matrix.SetVar(n, CraftValue.FromNumber(v));

			switch (method) {
				case "Turn": {
					// With no angle, the result stays null rather than the matrix.
					if (args.Count < 1) return true;
					double rad = args[0].ToNumber() * Math.PI / 180.0;
					// Example: Turn(90) on an identity (a=1, e=1) gives a=cos≈0, b=1, d=-1, e≈0.
					double cos = Math.Cos(rad), sin = Math.Sin(rad);
					// Rotation in screen coordinates (Y axis points downward):
					//   x' = x·cos + y·sin
					//   y' = -x·sin + y·cos
					// Matrix layout: a=cos, b=sin, d=-sin, e=cos, g=0, h=0; the turn follows what the matrix already does
					double a0 = num("a"), b0 = num("b"), c0 = num("c"), d0 = num("d"), e0 = num("e"), f0 = num("f");
					set("a", cos * a0 + sin * d0); set("b", cos * b0 + sin * e0); set("c", cos * c0 + sin * f0);
					set("d", -sin * a0 + cos * d0); set("e", -sin * b0 + cos * e0); set("f", -sin * c0 + cos * f0);
					set("g", 0); set("h", 0);
					result = matrix;
					return true;
				}
				case "Scale": {
					if (args.Count >= 1) {
						// A single argument scales uniformly; sx multiplies the first row (a,b,c)
						// and sy the second (d,e,f), so offsets c and f are scaled too.
						double sx = args[0].ToNumber(), sy = args.Count >= 2 ? args[1].ToNumber() : sx;
						set("a", num("a") * sx); set("b", num("b") * sx); set("c", num("c") * sx);
						set("d", num("d") * sy); set("e", num("e") * sy); set("f", num("f") * sy);
					}
					result = matrix;
					return true;
				}
				case "Translate": {
					// Both offsets are required; with fewer arguments the matrix is returned
					// untouched.
					if (args.Count >= 2) {
						set("c", num("c") + args[0].ToNumber());
						set("f", num("f") + args[1].ToNumber());
					}
					result = matrix;
					return true;
				}
				case "Multiply": {
					// Matrix concatenation: M1 × M2 does M1's transform, then M2's
					if (args.Count >= 1 && TypeRegistry.IsSubtypeOf(args[0].Type, "/matrix")) {
						// Each new row is a2·row1 + b2·row2 plus the offset c2 (likewise d2, e2,
						// f2), and g, h, i are left as they are. Example: M1 with c=5 times a
						// scale M2 with a2=2 gives c=10, so M1's translation is itself scaled by
						// M2.
						double a1 = num("a"), b1 = num("b"), c1 = num("c");
						double g1 = num("g"), d1 = num("d"), e1 = num("e");
						double f1 = num("f"), h1 = num("h");
						double a2 = args[0].GetVar("a")?.ToNumber() ?? 0;
						double b2 = args[0].GetVar("b")?.ToNumber() ?? 0;
						double c2 = args[0].GetVar("c")?.ToNumber() ?? 0;
						double d2 = args[0].GetVar("d")?.ToNumber() ?? 0;
						double e2 = args[0].GetVar("e")?.ToNumber() ?? 0;
						double f2 = args[0].GetVar("f")?.ToNumber() ?? 0;
						set("a", a2 * a1 + b2 * d1 + g1 * 0);
						set("b", a2 * b1 + b2 * e1 + g1 * 0);
						set("c", a2 * c1 + b2 * f1 + c2);
						set("d", d2 * a1 + e2 * d1 + h1 * 0);
						set("e", d2 * b1 + e2 * e1 + h1 * 0);
						set("f", d2 * c1 + e2 * f1 + f2);
						result = matrix;
						return true;
					}
					if (args.Count < 1) { result = matrix; return true; }
					// A non-matrix argument is read as a number and scales all nine components,
					// including g, h, i, unlike the matrix branch.
					double multiplier = args[0].ToNumber();
					foreach (var comp in new[] { "a", "b", "c", "d", "e", "f", "g", "h", "i" }) {
						string compName = comp;
						set(compName, num(compName) * multiplier);
					}
					result = matrix;
					return true;
				}
				case "Add":
				case "Subtract": {
					// A missing or non-matrix argument leaves the receiver unchanged and returns
					// it.
					if (args.Count < 1 || !TypeRegistry.IsSubtypeOf(args[0].Type, "/matrix")) { result = matrix; return true; }
					double sign = method == "Add" ? 1 : -1;
					foreach (var comp in new[] { "a", "b", "c", "d", "e", "f", "g", "h", "i" }) {
						string compName = comp;
						set(compName, num(compName) + sign * (args[0].GetVar(compName)?.ToNumber() ?? 0));
					}
					result = matrix;
					return true;
				}
				case "Invert": {
					// Invert the 3x3 matrix (a,b,c / d,e,f / g,h,i) in place and return it.
					double a = num("a"), b = num("b"), c = num("c");
					double d = num("d"), e = num("e"), f = num("f");
					double g = num("g"), h = num("h"), i = num("i");

					// Each new entry is a cofactor divided by det, which forms the adjugate.
					// Example: a=2, e=2, i=1 gives det=4 and results a=0.5, e=0.5, i=1.
					double det = a * (e * i - f * h)
					           - b * (d * i - f * g)
					           + c * (d * h - e * g);
					// A matrix with g=h=0 and i unset has det 0 here and so comes back as it was.
					if (!double.IsFinite(det) || Math.Abs(det) < 1e-12) {
						// Singular matrix: return it unchanged.
						result = matrix;
						return true;
					}
					double invDet = 1.0 / det;

					set("a", (e * i - f * h) * invDet);
					set("b", (c * h - b * i) * invDet);
					set("c", (b * f - c * e) * invDet);
					set("d", (f * g - d * i) * invDet);
					set("e", (a * i - c * g) * invDet);
					set("f", (c * d - a * f) * invDet);
					set("g", (d * h - e * g) * invDet);
					set("h", (b * g - a * h) * invDet);
					set("i", (a * e - b * d) * invDet);

					result = matrix;
					return true;
				}
				case "Interpolate": {
					// matrix.Interpolate(matrix2, factor): interpolates rotation and axis terms.
					// The matrix is treated as an orientation via its first two basis vectors.
					if (args.Count < 2 || !TypeRegistry.IsSubtypeOf(args[0].Type, "/matrix")) {
						result = matrix;
						return true;
					}
					// The factor is not clamped: 0 reproduces this matrix's terms, 1 the other's,
					// and values outside that range extrapolate.
					double factor = args[1].ToNumber();
					var other = args[0];

					double a1 = num("a"), b1 = num("b");
					double d1 = num("d"), e1 = num("e");
					double a2 = other.GetVar("a")?.ToNumber() ?? 0, b2 = other.GetVar("b")?.ToNumber() ?? 0;
					double d2 = other.GetVar("d")?.ToNumber() ?? 0, e2 = other.GetVar("e")?.ToNumber() ?? 0;

					// The magnitudes are the lengths of the first columns (a,d); near-zero or
					// non-finite lengths take the linear path.
					double m1Mag = Math.Sqrt(a1 * a1 + d1 * d1);
					double m2Mag = Math.Sqrt(a2 * a2 + d2 * d2);
					if (m1Mag < 1e-12 || m2Mag < 1e-12 || !double.IsFinite(m1Mag) || !double.IsFinite(m2Mag)) {
						// Fallback: linear interpolation for degenerate inputs.
						var interpolated = new CraftValue("/matrix");
						// Only a–f are set on the new value, and the receiver is not modified.
						foreach (var comp in new[] { "a", "b", "c", "d", "e", "f" }) {
							string compName = comp;
							double v1 = num(compName);
							double v2 = other.GetVar(compName)?.ToNumber() ?? 0;
							interpolated.SetVar(compName, CraftValue.FromNumber(v1 * (1 - factor) + v2 * factor));
						}
						result = interpolated;
						return true;
					}

					// The tuple comes back as rotation, x term, z term, y term; the z and y names
					// are swapped in position relative to x and y.
					var (rot1, m1x, m1z, m1y) = DecomposeMatrix(a1, b1, d1, e1, m1Mag);
					var (rot2, m2x, m2z, m2y) = DecomposeMatrix(a2, b2, d2, e2, m2Mag);

					double deltaRot = rot2 - rot1;
					// This wraps the difference into [-π, π) so rotation takes the shorter way; C#
					// % keeps the dividend's sign, hence the +2π step. Example: rot1=0.1, rot2=6.2
					// gives delta 6.1, and after wrapping about -0.183.
					deltaRot = (deltaRot + Math.PI) % (2 * Math.PI);
					if (deltaRot < 0) deltaRot += 2 * Math.PI;
					deltaRot -= Math.PI;
					// For an exact half turn the direction is ambiguous, so the other matrix's
					// axis terms are negated and rotation is held fixed, leaving the terms to
					// interpolate instead.
					if (Math.Abs(Math.Abs(deltaRot) - Math.PI) < 1e-10) {
						m2x = -m2x; m2y = -m2y; m2z = -m2z;
						deltaRot = 0;
					}

					double slerpedRot = rot1 + deltaRot * factor;
					double slerpedX = m1x + (m2x - m1x) * factor;
					double slerpedY = m1y + (m2y - m1y) * factor;
					double slerpedZ = m1z + (m2z - m1z) * factor;

					// Rebuild the (a,b),(d,e) components from the interpolated rotation and
					// axis terms; translation (c,f) is interpolated linearly.
					double rc = Math.Cos(slerpedRot), rs = Math.Sin(slerpedRot);
					// The rebuilt matrix is a fresh value; g, h, i are not set on it.
					var interpolatedMatrix = new CraftValue("/matrix");
					interpolatedMatrix.SetVar("a", CraftValue.FromNumber(rc * slerpedX));
					interpolatedMatrix.SetVar("d", CraftValue.FromNumber(-rs * slerpedX));
					interpolatedMatrix.SetVar("b", CraftValue.FromNumber(rc * slerpedZ + rs * slerpedY));
					interpolatedMatrix.SetVar("e", CraftValue.FromNumber(-rs * slerpedZ + rc * slerpedY));
					interpolatedMatrix.SetVar("c", CraftValue.FromNumber(num("c") * (1 - factor) + (other.GetVar("c")?.ToNumber() ?? 0) * factor));
					interpolatedMatrix.SetVar("f", CraftValue.FromNumber(num("f") * (1 - factor) + (other.GetVar("f")?.ToNumber() ?? 0) * factor));
					result = interpolatedMatrix;
					return true;
				}
				default:
					// Unknown names return false so other handlers can try them.
					return false;
			}
		}

		internal static CraftValue InvertMatrixCopy(CraftValue matrix) {
			if (!TypeRegistry.IsSubtypeOf(matrix.Type, "/matrix")) return CraftValue.Null();
			// Invert runs on the value returned by the "matrix" builtin. The bool result is
			// ignored: if that value is not a matrix instance, inverted stays null, and a singular
			// matrix is returned as is.
			TryMatrixMethod(
				Execute("matrix", new List<CraftValue> { matrix }),
				"Invert",
				new List<CraftValue>(),
				out var inverted
			);
			return inverted;
		}

		// savefile[key] << value stores the value under key; file << text appends the text as a line of the file; target << sound() plays the sound.
		internal static bool TryStoreOutput(CraftValue target, CraftValue? key, CraftValue value) {
			// With no key, a sound value is played whatever the target is, and this check runs
			// before the file case.
			if (key == null && TrySoundMethod(value, "Play", new List<CraftValue>(), out _)) return true;
			if (key != null && TypeRegistry.IsSubtypeOf(target.Type, "/savefile")) { target.SetIndex(key, value); return true; }
			// The file check compares the type string exactly, so subtypes of /file are not
			// accepted here.
			if (key != null || target.Type != "/file") return false;
			Execute("text2file", new List<CraftValue> { CraftValue.FromString(value.ToString() + "\n"), target });
			return true;
		}

		// savefile[key] >> var reads the value stored under key; file >> var reads the file's text.
		internal static bool TryStoreInput(CraftValue target, CraftValue? key, out CraftValue read) {
			read = CraftValue.Null();
			if (key != null && TypeRegistry.IsSubtypeOf(target.Type, "/savefile")) { read = target.GetIndex(key); return true; }
			// As with output, only a target typed exactly "/file" without a key reads the file's
			// text.
			if (key != null || target.Type != "/file") return false;
			read = Execute("file2text", new List<CraftValue> { target });
			return true;
		}

		// matrix * matrix or number, matrix / matrix or number, matrix + - matrix: a new matrix; vector arithmetic: a new vector; else null.
		internal static CraftValue? MatrixOrVectorArithmetic(string op, CraftValue left, CraftValue right) {
			// The or-chain is a single pattern on op, and && joins it to the vector test.
			if (TypeRegistry.IsSubtypeOf(left.Type, "/vector") && op is "+" or "-" or "*" or "/" or "%" or "%%") return EvaluateVectorBinary(op, left, right);
			if (!TypeRegistry.IsSubtypeOf(left.Type, "/matrix") || op is not ("*" or "/" or "+" or "-")) return null;
			bool byMatrix = TypeRegistry.IsSubtypeOf(right.Type, "/matrix");
			if (op is "+" or "-" && !byMatrix) return null;
			// Division becomes Multiply. Example: m / 4 multiplies all nine components by 0.25,
			// and a divisor of 0 gives an infinite multiplier. A matrix divisor is inverted first,
			// and a singular one is multiplied in unchanged.
			var operand = op != "/" ? right : byMatrix ? InvertMatrixCopy(right) : CraftValue.FromNumber(1 / right.ToNumber());
			// Both * and / map to Multiply, and the result is the value the "matrix" builtin
			// returned, after mutation.
			TryMatrixMethod(Execute("matrix", new List<CraftValue> { left }), op switch { "+" => "Add", "-" => "Subtract", _ => "Multiply" },
				new List<CraftValue> { operand }, out var result);
			return result;
		}

		internal static CraftValue EvaluateVectorBinary(string op, CraftValue left, CraftValue rhs) {
			static double Component(CraftValue vector, string name) => vector.GetVar(name)?.ToNumber() ?? 0;
			bool rhsIsVector = TypeRegistry.IsSubtypeOf(rhs.Type, "/vector");
			if ((op is "+" or "-") && !rhsIsVector) {
				return CraftValue.Null();
			}
			// len defaults to 2 and a scalar counts as 2. Example: len 2 + len 3 gives len 3.
			int length = Math.Max((int)(left.GetVar("len")?.ToNumber() ?? 2),
			                      rhsIsVector ? (int)(rhs.GetVar("len")?.ToNumber() ?? 2) : 2);
			// This is read even when rhs is a vector, though then it goes unused.
			double rightScalar = rhs.ToNumber();
			double RightComponent(string name) => rhsIsVector ? Component(rhs, name) : rightScalar;
			// "%%" keeps fractions but still truncates the quotient: 7.5 %% 2 = 1.5 and -7.5 %% 2
			// = -1.5, whereas 7.5 % 2 = 1.
			double Apply(double a, double b) => op switch {
				"+" => a + b,
				"-" => a - b,
				"*" => a * b,
				// % truncates both operands and yields 0 when the truncated divisor is zero.
				"/" => b == 0 ? 0 : a / b,
				"%" => Math.Truncate(b) == 0 ? 0 : Math.Truncate(a) % Math.Truncate(b),
				"%%" => b == 0 ? 0 : a - Math.Truncate(a / b) * b,
				_ => 0,
			};
			var result = new CraftValue("/vector");
			// x, y and z are always computed regardless of len, and a missing z reads as 0.
			result.SetVar("x", CraftValue.FromNumber(Apply(Component(left, "x"), RightComponent("x"))));
			result.SetVar("y", CraftValue.FromNumber(Apply(Component(left, "y"), RightComponent("y"))));
			result.SetVar("z", CraftValue.FromNumber(Apply(Component(left, "z"), RightComponent("z"))));
			result.SetVar("len", CraftValue.FromNumber(length));
			return result;
		}

		internal static CraftValue BitwiseNot24Bit(double value) {
			// Non-finite inputs count as 0, and fractions are truncated toward zero before
			// complementing.
			long integer = double.IsFinite(value) ? (long)Math.Truncate(value) : 0;
			// Only the low 24 bits are kept: 0 gives 16777215, 5 gives 16777210, and -1 gives 0.
			return CraftValue.FromNumber(~integer & 0xFFFFFFL);
		}

		public static bool TryIconMethod(CraftValue icon, string method, List<CraftValue> args, out CraftValue result) {
			result = CraftValue.Null();
			if (!IsInstanceOfType(icon, "/icon")) return false;

			// A missing width or height reads as 32.
			double Width() => icon.GetVar("width")?.ToNumber() ?? 32;
			double Height() => icon.GetVar("height")?.ToNumber() ?? 32;

			switch (method) {
				case "Width":
					result = CraftValue.FromNumber(Width());
					return true;
				case "Height":
					result = CraftValue.FromNumber(Height());
					return true;
				case "IconStates":
					result = ExecuteIconStates(new List<CraftValue> { icon });
					return true;
				case "Insert":
					// Helper procs receive the icon prepended as their first argument, followed by
					// the caller's arguments.
					result = InsertIcon(new[] { icon }.Concat(args).ToList());
					return true;
				case "Scale":
					result = ScaleIcon(new[] { icon }.Concat(args).ToList());
					return true;
				case "Flip":
					result = FlipIcon(new[] { icon }.Concat(args).ToList());
					return true;
				case "Shift":
					result = ShiftIcon(new[] { icon }.Concat(args).ToList());
					return true;
				case "Crop":
					result = CropIcon(new[] { icon }.Concat(args).ToList());
					return true;
				case "DrawBox":
					result = DrawIconBox(new[] { icon }.Concat(args).ToList());
					return true;
				case "SetIntensity":
					result = SetIconIntensity(new[] { icon }.Concat(args).ToList());
					return true;
				case "Blend":
					result = BlendIcon(new[] { icon }.Concat(args).ToList());
					return true;
				case "SwapColor":
					result = SwapIconColor(new[] { icon }.Concat(args).ToList());
					return true;
				case "MapColors":
					result = MapColorsIcon(new[] { icon }.Concat(args).ToList());
					return true;
				case "GetPixel":
					// Missing positional arguments default to 1, 1, null, 0, 0, null, and an
					// argument of type "null" is passed on as C# null.
					result = GetIconPixel(
						icon,
						(int)(args.Count > 0 ? args[0].ToNumber() : 1),
						(int)(args.Count > 1 ? args[1].ToNumber() : 1),
						args.Count > 2 && args[2].Type != "null" ? args[2].ToString() : null,
						(int)(args.Count > 3 ? args[3].ToNumber() : 0),
						(int)(args.Count > 4 ? args[4].ToNumber() : 0),
						args.Count > 5 && args[5].Type != "null" ? (int)args[5].ToNumber() : null
					);
					return true;
				case "Turn":
					result = TurnIcon(new[] { icon }.Concat(args).ToList());
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Handles sound/* object procs: Play and Stop.
		/// Requires SoundService to be set.
		/// </summary>
		public static bool TrySoundMethod(CraftValue sound, string method, List<CraftValue> args, out CraftValue result) {
			result = CraftValue.Null();
			if (!IsInstanceOfType(sound, "/sound")) return false;

			switch (method) {
				case "Play": {
					// status is updated before the service check, so it changes even when nothing
					// can play.
					sound.SetVar("status", CraftValue.FromNumber(1));
					var svc = SoundService;
					// Without a service the call still counts as handled, but the result stays
					// null.
					if (svc == null) return true;
					string file   = sound.GetVar("file")?.ToString() ?? "";
					double vol    = sound.GetVar("volume")?.ToNumber() ?? 100;
					bool   repeat = (sound.GetVar("repeat")?.ToNumber() ?? 0) != 0;
					// volume is on a 0–100 scale mapped to a float fraction (50 → 0.5) without
					// clamping, and an empty file skips playback but still returns the sound.
					if (!string.IsNullOrEmpty(file))
						svc.Play(new SoundCue { File = file, Volume = (float)(vol / 100.0), Repeat = repeat, Channel = (int)(sound.GetVar("channel")?.ToNumber() ?? 0) });
					result = sound;
					return true;
				}
				case "Stop": {
					sound.SetVar("status", CraftValue.FromNumber(0));
					var svc = SoundService;
					if (svc == null) return true;
					string file = sound.GetVar("file")?.ToString() ?? "";
					// Stopping is keyed by file name alone.
					if (!string.IsNullOrEmpty(file)) svc.Stop(file);
					result = sound;
					return true;
				}
				default:
					return false;
			}
		}
	}
}
