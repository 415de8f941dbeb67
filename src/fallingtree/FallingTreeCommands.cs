/*
 * Loads four FallingTree world-config settings and an impact damage multiplier into
 * FallingEntityPatch when the server starts, then writes each value back to the same keys. That
 * write-back replaces a missing or malformed entry with the value actually in effect. Four chat
 * commands, each requiring controlserver, read the first raw word of their input. With no word
 * they report the live value. With a valid word they update FallingEntityPatch first and the world
 * config second. The handlers are registered only after the API reference is stored, so they can
 * persist their changes.
 */
using System;
using System.Globalization;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace FallingTree
{
	internal static class FallingTreeCommands
	{
		/// <summary>
		/// Assigned at the start of Register. Handlers read it null-conditionally, so without it
		/// they still change runtime state but skip writing the world config.
		/// </summary>
		static ICoreServerAPI _api;

		public static void Register(ICoreServerAPI api)
		{
			_api = api;

			// Each setting follows the same read, apply, write-back order. If the key was absent,
			// the write-back stores its default into the world config.
			bool place = api.World.Config.GetBool("fallingtree:place", true);
			FallingEntityPatch.SetPlaceMode(place);
			api.World.Config.SetBool("fallingtree:place", place);

			bool placeLeaves = api.World.Config.GetBool("fallingtree:placeLeaves", true);
			FallingEntityPatch.SetLeavesPlaceMode(placeLeaves);
			api.World.Config.SetBool("fallingtree:placeLeaves", placeLeaves);

			bool domino = api.World.Config.GetBool("fallingtree:domino", true);
			FallingEntityPatch.SetDominoMode(domino);
			api.World.Config.SetBool("fallingtree:domino", domino);

			string fallDirStr = api.World.Config.GetString("fallingtree:fallDir", "forward");
			FallingEntityPatch.SetFallDirectionFromString(fallDirStr);
			// Stores the string FallingEntityPatch reports after parsing, not the raw config text,
			// so the key holds the form the setter accepted.
			api.World.Config.SetString("fallingtree:fallDir", FallingEntityPatch.GetFallDirectionAsString());

			// Impact damage multiplier (default 4), invariant culture
			string impactMulStr = api.World.Config.GetString("fallingtree:impactDamageMul", "4");
			// Starts at 4 and is replaced only by a successful, non-negative parse. An empty,
			// unparsable or negative entry keeps 4.
			float impactMul = 4f;
			if (!string.IsNullOrEmpty(impactMulStr))
			{
				// Commas become dots, so a decimal-comma entry such as "2,5" parses as 2.5 under
				// the invariant culture.
				string normalized = impactMulStr.Replace(',', '.');
				if (float.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v >= 0f)
					impactMul = v;
			}
			FallingEntityPatch.SetImpactDamageMul(impactMul);
			// Rewrites the key in invariant form; for example "2,5" is stored back as "2.5".
			api.World.Config.SetString("fallingtree:impactDamageMul", impactMul.ToString(CultureInfo.InvariantCulture));

			// IgnoreAdditionalArgs leaves the words unparsed, so each handler pops them itself
			// from RawArgs.
			api.ChatCommands.Create("ftplace")
				.WithDescription("Place logs on solid ground. Use /ftplace leaves to toggle leaves to be placed or drop.")
				.RequiresPrivilege(Privilege.controlserver)
				.IgnoreAdditionalArgs()
				.HandleWith(FtPlaceHandler);

			api.ChatCommands.Create("ftdomino")
				.WithDescription("Enable/disable domino effect.")
				.RequiresPrivilege(Privilege.controlserver)
				.IgnoreAdditionalArgs()
				.HandleWith(FtDominoHandler);

			api.ChatCommands.Create("ftfall")
				.WithDescription("Sets tree fall direction for player chops: forward | backwards | random. Default: forward. Domino unaffected.")
				.RequiresPrivilege(Privilege.controlserver)
				.IgnoreAdditionalArgs()
				.HandleWith(FtFallHandler);

			api.ChatCommands.Create("ftdamage")
				.WithDescription("Sets falling block impact damage multiplier. No args: show current. Example: /ftdamage 4")
				.RequiresPrivilege(Privilege.controlserver)
				.IgnoreAdditionalArgs()
				.HandleWith(FtDamageHandler);
		}

		static TextCommandResult FtPlaceHandler(TextCommandCallingArgs args)
		{
			// Only the first word picks the branch. A word that bool.TryParse accepts ("true" or
			// "false" in any case) is handled before the "leaves" check.
			string arg = args?.RawArgs?.PopWord();
			if (string.IsNullOrEmpty(arg))
				return TextCommandResult.Success("[FallingTree] place on impact is " + (FallingEntityPatch.PlaceOnImpact ? "true" : "false"));

			if (bool.TryParse(arg, out var mode))
			{
				FallingEntityPatch.SetPlaceMode(mode);
				_api?.World.Config.SetBool("fallingtree:place", mode);
				return TextCommandResult.Success("[FallingTree] place on impact set to " + (mode ? "true" : "false"));
			}

			if (arg.Equals("leaves", StringComparison.OrdinalIgnoreCase))
			{
				// After "leaves" a second word is read. None reports the leaves setting, a boolean
				// sets it, and anything else returns the leaves usage error.
				string arg2 = args?.RawArgs?.PopWord();
				if (string.IsNullOrEmpty(arg2))
					return TextCommandResult.Success("[FallingTree] place leaves is " + (FallingEntityPatch.PlaceLeavesOnImpact ? "true" : "false"));

				if (bool.TryParse(arg2, out var leafMode))
				{
					FallingEntityPatch.SetLeavesPlaceMode(leafMode);
					_api?.World.Config.SetBool("fallingtree:placeLeaves", leafMode);
					return TextCommandResult.Success("[FallingTree] place leaves set to " + (leafMode ? "true" : "false"));
				}
				return TextCommandResult.Error("Usage: /ftplace leaves true|false");
			}

			return TextCommandResult.Error("Usage: /ftplace true|false  |  /ftplace leaves true|false");
		}

		static TextCommandResult FtDominoHandler(TextCommandCallingArgs args)
		{
			// Same shape as the place handler without a subcommand: an empty word reports, a
			// boolean sets runtime then config, and anything else is a usage error.
			string arg = args?.RawArgs?.PopWord();
			if (string.IsNullOrEmpty(arg))
				return TextCommandResult.Success("[FallingTree] domino is " + (FallingEntityPatch.DominoEnabled ? "true" : "false"));

			if (bool.TryParse(arg, out var mode))
			{
				FallingEntityPatch.SetDominoMode(mode);
				_api?.World.Config.SetBool("fallingtree:domino", mode);
				return TextCommandResult.Success("[FallingTree] domino set to " + (mode ? "true" : "false"));
			}

			return TextCommandResult.Error("Usage: /ftdomino true|false");
		}

		static TextCommandResult FtFallHandler(TextCommandCallingArgs args)
		{
			string arg = args?.RawArgs?.PopWord();
			if (string.IsNullOrEmpty(arg))
				return TextCommandResult.Success("[FallingTree] fall direction is " + FallingEntityPatch.GetFallDirectionAsString());

			// Lower-cased and checked against the three names before FallingEntityPatch sees it.
			// So "Random" is accepted, and unknown words never reach the setter.
			string val = arg.ToLowerInvariant();
			if (val != "forward" && val != "backwards" && val != "random")
				return TextCommandResult.Error("Usage: /ftfall forward|backwards|random");

			FallingEntityPatch.SetFallDirectionFromString(val);
			_api?.World.Config.SetString("fallingtree:fallDir", FallingEntityPatch.GetFallDirectionAsString());
			return TextCommandResult.Success("[FallingTree] fall direction set to " + FallingEntityPatch.GetFallDirectionAsString());
		}

		static TextCommandResult FtDamageHandler(TextCommandCallingArgs args)
		{
			string arg = args?.RawArgs?.PopWord();
			if (string.IsNullOrEmpty(arg))
				return TextCommandResult.Success("[FallingTree] impact damage multiplier is " + FallingEntityPatch.ImpactDamageMul.ToString(CultureInfo.InvariantCulture));

			// Parses exactly as Register does: comma to dot, invariant culture, negatives
			// rejected. For example "0,5" becomes 0.5, while "-1" returns the usage error and
			// changes nothing.
			string normalized = arg.Replace(',', '.');
			if (!float.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out float mul) || mul < 0f)
				return TextCommandResult.Error("Usage: /ftdamage <number>=0. Example: /ftdamage 4");

			FallingEntityPatch.SetImpactDamageMul(mul);
			_api?.World.Config.SetString("fallingtree:impactDamageMul", mul.ToString(CultureInfo.InvariantCulture));
			return TextCommandResult.Success("[FallingTree] impact damage multiplier set to " + mul.ToString(CultureInfo.InvariantCulture));
		}
	}
}
