using System;

namespace CyriBex.Crafting
{
	/// <summary>
	/// The Ctrl+B build camera's pure rules.
	/// </summary>
	public static class BuildCameraRules
	{
		/// <summary>
		/// Ctrl+B.
		/// </summary>
		public const string DefaultKey = "Ctrl+B";

		public const string Forward = "Forward";
		public const string Backward = "Backward";
		public const string Left = "Left";
		public const string Right = "Right";
		public const string Jump = "Jump";
		public const string Crouch = "Crouch";
		public const string Run = "Run";

		/// <summary>
		/// Exact, case-sensitive prefab names; null is not a tool.
		/// </summary>
		public static bool IsBuildTool(string prefab)
		{
			return prefab == "Hammer" || prefab == "Hoe" || prefab == "Cultivator";
		}

		// What Ctrl+B needs to start: alive, the build tool held, not attached and not paused.
		public static bool CanStart(bool alive, bool toolOut, bool attached, bool paused)
		{
			return alive && toolOut && !attached && !paused;
		}

		/// <summary>
		/// Any one condition is enough to end the flight.
		/// </summary>
		public static bool Ends(bool alive, bool toolOut, bool attached, bool damaged, bool teleported)
		{
			return !alive || !toolOut || attached || damaged || teleported;
		}

		public static bool Paused(bool chat, bool menu, bool inventory, bool pieceMenu, bool meadWindow, bool map)
		{
			return chat || menu || inventory || pieceMenu || meadWindow || map;
		}

		// ----- the free camera -----

		public const float DefaultRange = 30f;
		public const float MinRange = 5f;
		public const float MaxRange = 50f;
		public const float RangeStep = 1f;

		// 10 m/s cruise, Run three times that.
		public const float Speed = 10f;
		public const float Boost = 3f;

		// Radius of the camera's collision probe.
		public const float ProbeRadius = 0.2f;

		// Kept clear of the wall after a slide contact.
		public const float Skin = 0.05f;

		public const float PitchLimit = 89f;

		public const float RayLength = 50f;

		/// <summary>
		/// Non-finite input falls back to 30. Otherwise, 70 becomes 50 and 2 becomes 5.
		/// </summary>
		public static float ClampRange(float range)
		{
			if (float.IsNaN(range) || float.IsInfinity(range)) return DefaultRange;
			return Math.Max(MinRange, Math.Min(MaxRange, range));
		}

		// The native reach, raised to at least RayLength.
		public static float Reach(float native)
		{
			// Non-finite input gives 50. A native 8 becomes 50, and a native 60 stays 60.
			if (float.IsNaN(native) || float.IsInfinity(native)) return RayLength;
			return Math.Max(native, RayLength);
		}

		public static float FlySpeed(bool run) => run ? Speed * Boost : Speed;

		// What moves the camera this frame: Forward/Backward along its look, Left/Right along its
		// right, Jump/Crouch vertically, with the run factor.
		public static void Velocity(
			bool forward, bool back, bool left, bool right, bool up, bool down, bool run,
			float fwdX, float fwdY, float fwdZ, float rightX, float rightY, float rightZ,
			out float vx, out float vy, out float vz)
		{
			// Each axis is -1, 0 or 1; opposite keys cancel.
			float forwardAxis = (forward ? 1f : 0f) - (back ? 1f : 0f);
			float rightAxis = (right ? 1f : 0f) - (left ? 1f : 0f);
			float upAxis = (up ? 1f : 0f) - (down ? 1f : 0f);

			vx = fwdX * forwardAxis + rightX * rightAxis;
			vy = fwdY * forwardAxis + rightY * rightAxis + upAxis;
			vz = fwdZ * forwardAxis + rightZ * rightAxis;

			// Above 1 the direction is normalised. Forward plus right on a level look is about
			// 1.414 long, so each part moves about 7.07 m/s and the total is 10. At 1 or below,
			// the length is kept as is.
			float mag = (float)Math.Sqrt(vx * vx + vy * vy + vz * vz);
			float speed = FlySpeed(run);
			if (mag > 1f)
				speed /= mag;
			else if (mag <= 0f || float.IsNaN(mag) || float.IsInfinity(mag))
			{
				// No input or a non-finite sum gives no motion.
				vx = vy = vz = 0f;
				return;
			}
			vx *= speed;
			vy *= speed;
			vz *= speed;
		}

		// Non-finite input is dropped rather than folded into the pitch clamp.
		public static void Look(float yaw, float pitch, float deltaX, float deltaY, bool invertX, bool invertY, out float newYaw, out float newPitch)
		{
			if (float.IsNaN(deltaX) || float.IsInfinity(deltaX)) deltaX = 0f;
			if (float.IsNaN(deltaY) || float.IsInfinity(deltaY)) deltaY = 0f;
			if (invertX) deltaX = -deltaX;
			if (invertY) deltaY = -deltaY;
			if (float.IsNaN(yaw) || float.IsInfinity(yaw)) yaw = 0f;

			// Yaw is not wrapped; it can grow past 360 and the rotation stays the same.
			newYaw = yaw + deltaX;
			float finitePitch = (float.IsNaN(pitch) || float.IsInfinity(pitch)) ? 0f : pitch;
			// The vertical delta is subtracted from pitch, then clamped to ±89. For example, pitch
			// 85 with delta -10 gives 89.
			newPitch = ClampPitch(finitePitch - deltaY);
		}

		public static float ClampPitch(float pitch)
		{
			if (float.IsNaN(pitch) || float.IsInfinity(pitch)) return 0f;
			if (pitch > PitchLimit) return PitchLimit;
			if (pitch < -PitchLimit) return -PitchLimit;
			return pitch;
		}

		// A point farther than the range from the player is pulled back onto the range sphere.
		public static void StopAtRange(float x, float y, float z, float playerX, float playerY, float playerZ, float range, out float tx, out float ty, out float tz)
		{
			range = ClampRange(range);
			float dx = x - playerX, dy = y - playerY, dz = z - playerZ;
			float distance = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
			// A non-finite distance snaps the result to the player point.
			if (float.IsNaN(distance) || float.IsInfinity(distance))
			{
				tx = playerX;
				ty = playerY;
				tz = playerZ;
				return;
			}
			if (distance <= range || distance <= 0f)
			{
				tx = x;
				ty = y;
				tz = z;
				return;
			}
			// For example, range 30 and a point 40 m out scales by 0.75, landing 30 m out on the
			// same line.
			float scale = range / distance;
			tx = playerX + dx * scale;
			ty = playerY + dy * scale;
			tz = playerZ + dz * scale;
		}
		// Travel halts the skin short of the hit and the remainder is the component along the face.
		public static void Slide(float moveX, float moveY, float moveZ, bool blocked, float hitDistance, float nx, float ny, float nz, float skin, out float travelX, out float travelY, out float travelZ, out float remainX, out float remainY, out float remainZ)
		{
			travelX = travelY = travelZ = remainX = remainY = remainZ = 0f;
			double length = Math.Sqrt(moveX * moveX + moveY * moveY + moveZ * moveZ);
			if (length < 1e-6 || double.IsNaN(length) || double.IsInfinity(length)) return;
			// With no hit, or a hit at or beyond the move, the full move is travelled with no
			// remainder.
			if (!blocked || hitDistance < 0f || hitDistance >= length || double.IsNaN(hitDistance))
			{
				travelX = moveX;
				travelY = moveY;
				travelZ = moveZ;
				return;
			}
			// For example, a 1 m move hitting at 0.6 m with skin 0.05 travels 0.55 m. The
			// remaining 0.45 m then loses its part along the normal.
			float budget = hitDistance - skin;
			if (budget < 0f) budget = 0f;
			double scale = budget / length;
			travelX = (float)(moveX * scale);
			travelY = (float)(moveY * scale);
			travelZ = (float)(moveZ * scale);

			float restX = moveX - travelX, restY = moveY - travelY, restZ = moveZ - travelZ;
			double mag = Math.Sqrt(nx * nx + ny * ny + nz * nz);
			// A zero or non-finite normal gives no slide.
			if (mag < 1e-6 || double.IsNaN(mag)) return;
			nx = (float)(nx / mag);
			ny = (float)(ny / mag);
			nz = (float)(nz / mag);
			float along = restX * nx + restY * ny + restZ * nz;
			remainX = restX - nx * along;
			remainY = restY - ny * along;
			remainZ = restZ - nz * along;
		}
	}
}
