/*
 * Runs a free-flying build camera for the local player. A toggle key copies the game camera's
 * current pose. Each frame, a prefix on Player.LateUpdate steers that pose from look and movement
 * input, sweeps it against the camera's block mask and pulls it back within the configured range
 * of the player's eye. A postfix on GameCamera.UpdateCamera lays the stored pose over the native
 * update. While the flight is active, other patches zero the player's movement and look, move the
 * eye to the camera and widen reach around the placement updates, and rewrite build-station
 * queries, copy selection and failure messages to use the ghost or target piece. The static
 * _active flag and the _pos/_yaw/_pitch pose are the shared state, with the arithmetic delegated
 * to BuildCameraRules.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using CyriBex.Core;
using CyriBex.UI;
using UnityEngine;

namespace CyriBex.Crafting
{
	// Ctrl+B parks the view in a free camera that flies within a set range of the player's eye.
	// While flying, placement and removal aim from the camera, build station checks use the
	// target rather than the player, and the player stands still.

	internal static class BuildCamera
	{
		/// <summary>
		/// Null until Init and again after teardown; Toggle refuses to start and Ends reports an
		/// end while it is null.
		/// </summary>
		private static Setting<float> _range;
		private static Harmony _harmony;
		/// <summary>
		/// Pose owned by the flight: _pitch is kept within ±89 by ClampPitch, while _yaw only
		/// accumulates deltas and is never wrapped.
		/// </summary>
		private static bool _active;
		private static Vector3 _pos;
		private static float _yaw;
		private static float _pitch;

		internal static bool Active => _active;

		internal static void Init(SettingsPage page)
		{
			// The slider is bounded 5 to 50 with 30 as default, and StopAtRange clamps the value
			// again through ClampRange before using it.
			_range = page.Slider("build_camera_range", "Build camera range", BuildCameraRules.DefaultRange, BuildCameraRules.MinRange, BuildCameraRules.MaxRange, BuildCameraRules.RangeStep, SettingPolicy.RestartOnly, false);
			Keys.Register("crafting.build_camera", BuildCameraRules.DefaultKey, Toggle);
			page.Key("build_camera_key", "crafting.build_camera", "Build camera key", false);

			// One Harmony instance holds every patch in Patches, so the teardown's UnpatchSelf
			// removes exactly this set.
			_harmony = new Harmony("miteren.cyribex.crafting.buildcamera");
			_harmony.PatchAll(typeof(Patches));
			LedgerTrack.Patch(_harmony, "crafting build camera");

			// Teardown ends the flight and returns the camera and reach to native.
			Ledger.Add("crafting build camera state", () =>
			{
				// Clearing the flag first makes every patch fall through to native behaviour even
				// before unpatching completes.
				_active = false;
				_range = null;
				if (_harmony != null)
				{
					_harmony.UnpatchSelf();
					_harmony = null;
				}
			});
		}

		// ----- the free camera -----

		// Only the hammer, hoe and cultivator in place mode count as a build tool.
		private static bool ToolOut(Player player)
		{
			// The tool must be held in place mode, and a right item with no drop prefab passes
			// null, which IsBuildTool rejects.
			if (player == null || !player.InPlaceMode()) return false;
			var right = player.GetRightItem();
			return BuildCameraRules.IsBuildTool(right?.m_dropPrefab != null ? right.m_dropPrefab.name : null);
		}

		// Attached (a chair, a ship) or in bed.
		private static bool Held(Player player) =>
			player != null && (player.IsAttached() || player.InBed());

		// Chat, console, text input, menu, inventory, piece selection, our own windows or the map.
		private static bool Paused() => BuildCameraRules.Paused(
			Chat.instance != null && Chat.instance.HasFocus() || Console.IsVisible() || TextInput.IsVisible(),
			Menu.IsVisible(), InventoryGui.IsVisible(), Hud.IsPieceSelectionVisible(),
			WindowInput.AnyWindowOpen || SettingsWindow.IsOpen, Minimap.IsOpen());

		/// <summary>
		/// Damage is passed as false here because the OnDamaged postfix stops the flight on its
		/// own.
		/// </summary>
		private static bool Ends(Player player) =>
			player == null || _range is null ? true : BuildCameraRules.Ends(
				!player.IsDead(), ToolOut(player), Held(player), false, player.IsTeleporting());

		/// <summary>
		/// A second press stops the flight. Starting copies the live camera pose, so the view does
		/// not jump on the first frame.
		/// </summary>
		private static void Toggle()
		{
			if (_active) { Stop(); return; }

			var player = Player.m_localPlayer;
			var camera = GameCamera.instance;
			if (player == null || _range is null || camera == null) return;
			if (!BuildCameraRules.CanStart(!player.IsDead(), ToolOut(player), Held(player), Paused()))
				return;

			_pos = camera.transform.position;
			var euler = camera.transform.eulerAngles;
			_yaw = euler.y;
			float raw = euler.x;
			// eulerAngles reports x in 0..360, so an angle of 330 becomes -30 before the ±89
			// clamp; without this step it would clamp to 89.
			if (raw > 180f) raw -= 360f;
			_pitch = BuildCameraRules.ClampPitch(raw);
			_active = true;
		}

		private static void Stop()
		{
			_active = false;
		}

		// Free flight with slide collision, held within the range of the player's eye.
		private static void Fly(GameCamera camera)
		{
			var player = Player.m_localPlayer;
			// End conditions are checked before anything else, so a dead, seated or tool-less
			// player never moves the camera.
			if (Ends(player))
			{
				Stop();
				return;
			}

			// While chat, menus or the map are open, input is ignored but the held pose is still
			// reapplied.
			if (Paused())
			{
				ApplyPose(camera);
				return;
			}

			LookDelta(out float lx, out float ly, out var invertX, out var invertY);
			BuildCameraRules.Look(_yaw, _pitch, lx, ly, invertX, invertY, out _yaw, out _pitch);
			Quaternion rot = Quaternion.Euler(_pitch, _yaw, 0);
			Vector3 fwd = rot * Vector3.forward;
			Vector3 right = rot * Vector3.right;

			BuildCameraRules.Velocity(
				ZInput.GetButton(BuildCameraRules.Forward), ZInput.GetButton(BuildCameraRules.Backward), ZInput.GetButton(BuildCameraRules.Left), ZInput.GetButton(BuildCameraRules.Right),
				ZInput.GetButton(BuildCameraRules.Jump), ZInput.GetButton(BuildCameraRules.Crouch), ZInput.GetButton(BuildCameraRules.Run),
				fwd.x, fwd.y, fwd.z, right.x, right.y, right.z, out float vx, out float vy, out float vz);
			// Velocity gives at most 10 m/s, or 30 m/s with Run. At a 0.016 s frame, a cruise step
			// is 0.16 m.
			Vector3 move = new Vector3(vx, vy, vz) * Time.deltaTime;

			_pos = Advance(_pos, move, slide: true);

			// A step past the range is pulled back onto it.
			var eye = player.m_eye.position;
			BuildCameraRules.StopAtRange(_pos.x, _pos.y, _pos.z, eye.x, eye.y, eye.z, _range.Value, out float rx, out float ry, out float rz);
			var pull = new Vector3(rx, ry, rz) - _pos;
			// The pull-back is cast without slide so it cannot pass through a wall. Inside the
			// range, StopAtRange returns the point unchanged, the pull is zero and no cast runs.
			if (pull.sqrMagnitude > 1e-08f)
				_pos = Advance(_pos, pull, slide: false);

			ApplyPose(camera);
		}

		private static void ApplyPose(GameCamera camera)
		{
			var transform = camera.transform;
			// Roll is always zero; only pitch and yaw come from the flight.
			transform.SetPositionAndRotation(_pos, Quaternion.Euler(_pitch, _yaw, 0));
		}

		// Mouse or right-stick look, with the player's sensitivity and inversion settings.
		private static void LookDelta(out float dx, out float dy, out bool invertX, out bool invertY)
		{
			dx = dy = 0f;
			invertX = invertY = false;
			if (Hud.InRadial()) return;

			if (!ZInput.IsMouseActive())
			{
				// Holding JoyRotate or having no active gamepad leaves the stick deltas at zero.
				if (!ZInput.IsGamepadActive() || ZInput.GetButton("JoyRotate")) return;
				float dt = Time.deltaTime;
				// A full stick deflection turns 110 degrees per second scaled by gamepad
				// sensitivity; at 60 fps and sensitivity 1, that is about 1.83 degrees a frame. Y
				// is negated so pushing up raises the view.
				dx = ZInput.GetJoyRightStickX() * 110f * dt * PlayerController.m_gamepadSens;
				dy = -ZInput.GetJoyRightStickY() * 110f * dt * PlayerController.m_gamepadSens;
				invertX = PlayerController.m_invertCameraX;
				invertY = PlayerController.m_invertCameraY;
				return;
			}

			var mouse = ZInput.GetMouseDelta();
			float sens = ZInput.IsGamepadMouseActive() ? PlayerController.m_switchMouseSens : PlayerController.m_mouseSens;
			dx = mouse.x * sens;
			dy = mouse.y * sens;
			// For the mouse, only Y inversion is read; invertX stays false.
			invertY = PlayerController.m_invertMouse;
		}

		// Moves by a cast step; with slide, the part cut off by a wall is tried once more along it.
		private static Vector3 Advance(Vector3 pos, Vector3 move, bool slide)
		{
			// Slide stops the Skin short of a hit and projects the rest onto the hit plane. For a
			// move of (0,0,1) against a 45° wall with normal (-0.707,0,-0.707) hit at 0.6, travel
			// is (0,0,0.55) and the remainder is (-0.225,0,0.225). Only one extra cast is made;
			// whatever that one cuts off is dropped.
			if (move.sqrMagnitude < 1e-10f) return pos;
			bool blocked = Cast(pos, move, out float distance, out float nx, out float ny, out float nz);
			BuildCameraRules.Slide(move.x, move.y, move.z, blocked, distance, nx, ny, nz, BuildCameraRules.Skin,
				out float tx, out float ty, out float tz, out float kx, out float ky, out float kz);
			pos += new Vector3(tx, ty, tz);
			if (!slide) return pos;

			var remainder = new Vector3(kx, ky, kz);
			if (remainder.sqrMagnitude < 1e-10f) return pos;
			blocked = Cast(pos, remainder, out distance, out nx, out ny, out nz);
			BuildCameraRules.Slide(remainder.x, remainder.y, remainder.z, blocked, distance, nx, ny, nz, BuildCameraRules.Skin,
				out tx, out ty, out tz, out kx, out ky, out kz);
			return pos + new Vector3(tx, ty, tz);
		}

		// The free camera's collision probe: a sphere sweep against the camera's block mask that
		// skips the player and the placement ghost.
		private static readonly RaycastHit[] Hits = new RaycastHit[16];

		private static bool Cast(Vector3 from, Vector3 move, out float distance,
			out float nx, out float ny, out float nz)
		{
			distance = 0f;
			nx = ny = nz = 0f;
			float length = move.magnitude;
			if (length < 1e-06f) return false;
			var camera = GameCamera.instance;
			int mask = camera != null ? camera.m_blockCameraMask.value : 0;
			// A zero block mask means no collision at all, and the camera passes through
			// everything.
			if (mask == 0) return false;

			// The direction is normalised and the move's length becomes the sweep distance, so a
			// hit distance compares directly with length.
			int count = Physics.SphereCastNonAlloc(from, BuildCameraRules.ProbeRadius, move / length, Hits, length, mask, QueryTriggerInteraction.Ignore);
			var player = Player.m_localPlayer;
			var ghost = player != null ? player.m_placementGhost : null;
			float best = length;
			bool found = false;
			for (int i = 0; i < count; ++i)
			{
				var hit = Hits[i];
				var collider = hit.collider;
				// Results are not assumed sorted; the loop keeps the nearest hit that survives the
				// player and ghost filters.
				if (collider == null || hit.distance >= best) continue;
				var transform = collider.transform;
				if (player != null && transform.IsChildOf(player.transform)) continue;
				if (ghost != null && (transform == ghost.transform || transform.IsChildOf(ghost.transform))) continue;
				best = hit.distance;
				distance = hit.distance;
				nx = hit.normal.x; ny = hit.normal.y; nz = hit.normal.z;
				found = true;
			}
			return found;
		}

		// ----- build actions at the camera -----
		private static bool IsAiming(Player player) =>
			_active && player == Player.m_localPlayer;

		private static class Patches
		{
			[HarmonyPrefix]
			[HarmonyPatch(typeof(Player), "LateUpdate")]
			private static void StepFlight(Player __instance)
			{
				// Runs before the native LateUpdate, and only for the local player, so the pose
				// advances once per frame.
				if (IsAiming(__instance) && GameCamera.instance != null)
					Fly(GameCamera.instance);
			}

			// The native camera update moves the view; the flight's pose is placed again after it.
			[HarmonyPostfix]
			[HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
			private static void AfterCamera(GameCamera __instance)
			{
				if (_active && __instance == GameCamera.instance)
					ApplyPose(__instance);
			}

			// The player stands still while the camera flies.
			[HarmonyPrefix]
			[HarmonyPriority(Priority.Last)]
			[HarmonyPatch(typeof(Player), "SetControls")]
			private static void StandStill(Player __instance, ref Vector3 movedir, ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
			{
				if (!_active || __instance != Player.m_localPlayer) return;
				movedir = Vector3.zero;
				jump = false;
				crouch = false;
				run = false;
				autoRun = false;
				dodge = false;
			}

			[HarmonyPrefix]
			[HarmonyPriority(Priority.Last)]
			[HarmonyPatch(typeof(Player), "SetMouseLook")]
			private static void HoldLook(Player __instance, ref Vector2 mouseLook)
			{
				// Zeroing the look stops the player's body from turning while the mouse steers the
				// camera.
				if (_active && __instance == Player.m_localPlayer)
					mouseLook = Vector2.zero;
			}

			// ---------- ray origin swap ----------
			[HarmonyPrefix]
			[HarmonyPriority(Priority.First)]
			[HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
			private static void AimForAction(Player __instance, out AimState __state)
			{
				// __state hands the saved eye and reach from this prefix to the matching
				// finalizer. Priority First lets later prefixes already see the swapped eye.
				AimFromCamera(__instance, out __state);
			}

			[HarmonyPrefix]
			[HarmonyPriority(Priority.First)]
			[HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
			private static void AimForPreview(Player __instance, out AimState __state)
			{
				AimFromCamera(__instance, out __state);
			}

			private static void AimFromCamera(Player player, out AimState state)
			{
				// The default state has a null Eye, which RestoreEye reads as nothing to restore.
				state = default;
				if (!IsAiming(player) || player.m_eye == null ||
					GameCamera.instance == null) return;
				state = new AimState
				{
					Eye = player.m_eye,
					EyeLocal = player.m_eye.localPosition,
					Reach = player.m_maxPlaceDistance
				};
				// The detached camera is this action's eye.
				player.m_eye.position = GameCamera.instance.transform.position;
				// Reach is raised to at least 50, so a camera up to 50 m from the player can still
				// reach the target.
				player.m_maxPlaceDistance = BuildCameraRules.Reach(state.Reach);
			}

			/// <summary>
			/// As a finalizer, this runs even when UpdatePlacement throws, so the eye and reach are
			/// always put back.
			/// </summary>
			[HarmonyFinalizer]
			[HarmonyPriority(Priority.Last)]
			[HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
			private static void RestoreAfterAction(Player __instance, AimState __state)
			{
				RestoreEye(__instance, __state);
			}

			[HarmonyFinalizer]
			[HarmonyPriority(Priority.Last)]
			[HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
			private static void RestoreAfterPreview(Player __instance, AimState __state)
			{
				RestoreEye(__instance, __state);
			}

			private static void RestoreEye(Player player, AimState state)
			{
				if (state.Eye == null) return;
				player.m_maxPlaceDistance = state.Reach;
				state.Eye.localPosition = state.EyeLocal;
			}

			// ---------- station gate on both paths ----------
			// A valid ghost with no build station in range of it is marked as missing its station.
			[HarmonyPostfix]
			[HarmonyPriority(Priority.Last)]
			[HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
			private static void CheckGhostStation(Player __instance)
			{
				// Only a Valid status is downgraded, so the native failure reasons keep their own
				// status.
				if (__instance.m_placementStatus != Player.PlacementStatus.Valid || !MissingStation(__instance)) return;
				__instance.m_placementStatus = Player.PlacementStatus.ExtensionMissingStation;
				__instance.SetPlacementGhostValid(false);
			}

			// Placing without a station at the ghost stops before any cost is taken.
			[HarmonyPrefix]
			[HarmonyPriority(Priority.First)]
			[HarmonyPatch(typeof(Player), "TryPlacePiece")]
			private static bool CheckStationBeforeSupply(Player __instance, bool __runOriginal = true)
			{
				// If an earlier prefix already skipped the original, its decision is passed on
				// untouched.
				if (!__runOriginal || !MissingStation(__instance)) return __runOriginal;
				__instance.Message(MessageHud.MessageType.Center, "$msg_missingstation", 0, null, false);
				return false;
			}

			// ---------- station at the target ----------
			// The station queries look around the ghost or the piece instead of the player.
			[HarmonyTranspiler]
			[HarmonyPatch(typeof(Player), "HaveRequirements", new[] { typeof(Piece), typeof(Player.RequirementMode) })]
			private static IEnumerable<CodeInstruction> PlacementStation(IEnumerable<CodeInstruction> instructions)
			{
				return StationAtTarget(instructions, "StationAtGhost");
			}

			[HarmonyTranspiler]
			[HarmonyPatch(typeof(Player), "CheckCanRemovePiece")]
			private static IEnumerable<CodeInstruction> RemovalStation(IEnumerable<CodeInstruction> instructions)
			{
				return StationAtTarget(instructions, "StationAtExistingPiece");
			}

			private static IEnumerable<CodeInstruction> StationAtTarget(IEnumerable<CodeInstruction> instructions, string replacement)
			{
				// The native call leaves the name and point on the stack. Pushing this and the
				// first argument lets the four-parameter replacement consume them and return the
				// same station.
				MethodInfo station = AccessTools.Method(typeof(CraftingStation), "HaveBuildStationInRange");
				MethodInfo target = AccessTools.Method(typeof(Patches), replacement);
				int sites = 0;
				foreach (var instruction in instructions)
				{
					if (!instruction.Calls(station))
					{
						yield return instruction;
						continue;
					}
					sites++;
					// Labels and exception blocks move to the first new instruction, so branches
					// that targeted the original call still land at the start of the query.
					yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
					yield return new CodeInstruction(OpCodes.Ldarg_1);
					yield return new CodeInstruction(OpCodes.Call, target);
				}
				// Anything other than one rewritten call makes patching fail instead of leaving
				// the query at the player.
				if (sites != 1)
					throw new InvalidOperationException("Build camera: expected one build station query for " + replacement);
			}

			private static CraftingStation StationAtGhost(string name, Vector3 point, Player player, Piece piece)
			{
				// Only the selected piece with an active ghost is checked at the ghost; other
				// calls keep the native point.
				if (IsAiming(player) && piece == player.GetSelectedPiece() && HasGhost(player))
					point = player.m_placementGhost.transform.position;
				return CraftingStation.HaveBuildStationInRange(name, point);
			}

			private static CraftingStation StationAtExistingPiece(string name, Vector3 point, Player player, Piece piece)
			{
				// While aiming, the station must be in range of the piece being removed.
				return CraftingStation.HaveBuildStationInRange(name, IsAiming(player) ? piece.transform.position : point);
			}

			// Copying a piece selects it only when it could be removed from where the camera is.
			[HarmonyTranspiler]
			[HarmonyPatch(typeof(Player), "CopyPiece")]
			private static IEnumerable<CodeInstruction> CopyStation(IEnumerable<CodeInstruction> instructions)
			{
				MethodInfo select = AccessTools.Method(typeof(Player), "SetSelectedPiece", new[] { typeof(Piece) });
				int sites = 0;
				foreach (var instruction in instructions)
				{
					if (instruction.Calls(select))
					{
						sites++;
						// The static replacement takes the same stack, the player and the piece,
						// and returns the same bool, so the opcode and operand can be swapped in
						// place.
						instruction.opcode = OpCodes.Call;
						instruction.operand = AccessTools.Method(typeof(Patches), "SelectInRange");
					}
					yield return instruction;
				}
				if (sites != 1)
					throw new InvalidOperationException("Build camera: expected one copy selection");
			}

			private static bool SelectInRange(Player player, Piece piece)
			{
				// When aiming and the piece could not be removed, selection is never attempted and
				// false is returned.
				return (!IsAiming(player) || player.CheckCanRemovePiece(piece)) && player.SetSelectedPiece(piece);
			}

			// ---------- station messages ----------
			// The native failure messages read as a missing station when that is the cause.
			[HarmonyTranspiler]
			[HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
			private static IEnumerable<CodeInstruction> RequirementsMessage(IEnumerable<CodeInstruction> instructions)
			{
				return StationMessage(instructions, "$msg_missingrequirement");
			}

			[HarmonyTranspiler]
			[HarmonyPatch(typeof(Player), "TryPlacePiece")]
			private static IEnumerable<CodeInstruction> GhostMessage(IEnumerable<CodeInstruction> instructions)
			{
				return StationMessage(instructions, "$msg_extensionmissingstation");
			}

			private static IEnumerable<CodeInstruction> StationMessage(IEnumerable<CodeInstruction> instructions, string key)
			{
				int sites = 0;
				foreach (var instruction in instructions)
				{
					// The key is already on the stack; the inserted call takes it with the player
					// and leaves either it or the missing-station key.
					yield return instruction;
					if (instruction.opcode == OpCodes.Ldstr && object.Equals(instruction.operand, key))
					{
						sites++;
						yield return new CodeInstruction(OpCodes.Ldarg_0);
						yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Patches), "PlacementMessage"));
					}
				}
				if (sites != 1)
					throw new InvalidOperationException("Build camera: expected one " + key + " message");
			}

			private static string PlacementMessage(string native, Player player)
			{
				if (!MissingStation(player)) return native;
				return "$msg_missingstation";
			}

			private static bool HasGhost(Player player) =>
				player.m_placementGhost != null && player.m_placementGhost.activeInHierarchy;

			private static bool MissingStation(Player player)
			{
				// There is no station check outside the flight, in no-cost mode, or without a
				// visible ghost.
				if (!IsAiming(player) || player.m_noPlacementCost || !HasGhost(player)) return false;
				var station = player.GetSelectedPiece()?.m_craftingStation;
				// Pieces with no crafting station, or worlds with the NoWorkbench key, never count
				// as missing a station.
				return station != null && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench) &&
					CraftingStation.HaveBuildStationInRange(station.m_name, player.m_placementGhost.transform.position) == null;
			}

			// ---------- flight end ----------
			[HarmonyPostfix]
			[HarmonyPatch(typeof(Player), "OnDamaged")]
			private static void Damaged(Player __instance)
			{
				if (_active && __instance == Player.m_localPlayer)
					Stop();
			}

			[HarmonyPostfix]
			[HarmonyPatch(typeof(Player), "SetLocalPlayer")]
			private static void PlayerChanged()
			{
				// Any change of local player ends the flight, whichever player is set.
				Stop();
			}
		}

		/// <summary>
		/// Being a struct, a default AimState has a null Eye, which marks an action where nothing
		/// was swapped.
		/// </summary>
		private struct AimState
		{
			internal Transform Eye;
			internal Vector3 EyeLocal;
			internal float Reach;
		}
	}
}
