/*
 * Rewrites the Forge outcome method so that a restoration call can pre-empt its break branch.
 * TryPatch copies the instructions and locates the success, break and failure log strings. From
 * those it derives the break check, both branch exits and their shared completion target. After
 * each structural check it updates error to name the stage that failed. Only when every check
 * passes does it insert a five-instruction guard at the start of the break branch. On any failure
 * it returns false, and the caller's patched list is an unmodified copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace ForgeOfPotentialRepair
{
	// Before the Forge's break branch runs, the restoration method may take
	// over the outcome. When it does, execution skips straight to the common
	// completion instruction shared by the success and break branches.
	internal static class FailureTranspiler
	{
		internal static bool TryPatch(
			IList<CodeInstruction> original,
			FieldInfo upgradeItemField,
			MethodInfo restoreItemMethod,
			out List<CodeInstruction> patched,
			out string error)
		{
			// The copies leave original untouched; only patched is edited, and only after every
			// check has passed.
			patched = original
				.Select(instruction => new CodeInstruction(instruction))
				.ToList();
			error = "Could not locate the Forge outcome markers or restoration method.";

			int success = FindUniqueLog(
				original,
				"Upgrader <color=yellow>succeeded</color>");
			int broken = FindUniqueLog(
				original,
				"Upgrader <color=red>BROKE</color>");
			int failed = FindUniqueLog(
				original,
				"Upgrader <color=orange>FAILED</orange>");
			// FindUniqueLog returns -1 for a missing or repeated marker, so these ordering tests
			// reject those cases too.
			if (success < 0 || broken <= success || failed <= broken
				|| upgradeItemField == null || restoreItemMethod == null)
			{
				return false;
			}

			List<int> breakChecks = Enumerable.Range(success + 1, broken - success - 1)
				.Where(i => LoadsField(original[i], "m_breakChance")).ToList();
			error = "Could not locate the Forge break check or destruction exit.";
			// The instruction just before the failure log must be the break branch's closing jump;
			// its label is the completion that the guard jumps to.
			if (breakChecks.Count != 1 || !IsBranch(original[failed - 1], out Label finish))
			{
				return false;
			}

			// The success branch ends with the last unconditional jump before
			// the break check.
			int successExit = breakChecks[0] - 1;
			// If no jump is found, the walk stops at the success log, which IsBranch then rejects.
			while (successExit > success && !IsUnconditionalBranch(original[successExit]))
			{
				successExit--;
			}
			error = "The Forge success and destruction branches do not reach the same completion instruction.";
			if (!IsBranch(original[successExit], out Label successFinish))
			{
				return false;
			}

			int completion = FindUniqueTarget(original, finish);
			// FindUniqueTarget returns -1 when the label sits on no instruction or on several, and
			// that value also fails the check against the failure log's position.
			if (completion <= failed || completion != FindUniqueTarget(original, successFinish))
			{
				return false;
			}

			error = "Could not locate the material refund inside the Forge destruction branch.";
			if (!original.Skip(broken).Take(failed - broken)
				.Any(i => LoadsField(i, "m_breakReturnIngreientsAmount")))
			{
				return false;
			}

			error = "The Forge break check does not lead to the expected downgrade branch.";
			// The conditional jump just before the break log must lead to the failure log's
			// instruction, which is the path taken when nothing breaks.
			CodeInstruction comparison = original[broken - 1];
			if (comparison.opcode.FlowControl != FlowControl.Cond_Branch
				|| !(comparison.operand is Label noBreak)
				|| !original[failed].labels.Contains(noBreak))
			{
				return false;
			}

			// Between the success exit and the break report, only the break
			// comparison itself may jump.
			if (original.Skip(successExit + 1).Take(broken - successExit - 1)
				.Any(i => i.opcode.FlowControl == FlowControl.Branch
					|| (i.opcode.FlowControl == FlowControl.Cond_Branch && i != comparison)))
			{
				return false;
			}

			// The destruction block must have no exception boundaries, and no
			// jump from outside may enter it past its first instruction.
			error = "The Forge destruction branch has an exception boundary or an unexpected incoming jump.";
			if (original.Skip(broken).Take(failed - broken).Any(i => i.blocks.Count != 0))
			{
				return false;
			}

			// Labels are collected from the second instruction on, because the first instruction's
			// labels move to the guard and jumps to them stay valid.
			HashSet<Label> destructionLabels = new HashSet<Label>(original.Skip(broken + 1)
				.Take(failed - broken - 1).SelectMany(i => i.labels));
			for (int i = 0; i < original.Count; i++)
			{
				if (i >= broken && i < failed)
				{
					continue;
				}
				// Both single-target branches and switch tables are checked.
				if (original[i].operand is Label target && destructionLabels.Contains(target))
				{
					return false;
				}
				if (original[i].operand is Label[] targets && targets.Any(destructionLabels.Contains))
				{
					return false;
				}
			}

			// Jumps into the destruction block now reach the guard first; a
			// successful restoration skips to the common completion.
			CodeInstruction guard = new CodeInstruction(OpCodes.Ldarg_0);
			guard.labels.AddRange(patched[broken].labels);
			patched[broken].labels.Clear();
			// The guard loads this, reads the upgrade item field, loads the first argument and
			// calls restoreItemMethod. It jumps to the completion when the result is true and
			// otherwise falls through into the unchanged break code. restoreItemMethod must
			// therefore accept those two values and return something brtrue can test.
			patched.InsertRange(broken, new[]
			{
				guard,
				new CodeInstruction(OpCodes.Ldfld, upgradeItemField),
				new CodeInstruction(OpCodes.Ldarg_1),
				new CodeInstruction(OpCodes.Call, restoreItemMethod),
				new CodeInstruction(OpCodes.Brtrue, finish)
			});
			// An empty error marks success.
			error = string.Empty;
			return true;
		}

		private static int FindUniqueLog(
			IList<CodeInstruction> instructions,
			string marker)
		{
			int found = -1;
			for (int i = 0; i < instructions.Count; i++)
			{
				// StartsWith lets the marker match a log string that continues with more text.
				if (instructions[i].opcode == OpCodes.Ldstr
					&& instructions[i].operand is string text
					&& text.StartsWith(marker, StringComparison.Ordinal))
				{
					if (found >= 0)
					{
						return -1;
					}
					found = i;
				}
			}
			return found;
		}

		private static bool LoadsField(CodeInstruction instruction, string name)
		{
			return instruction.opcode == OpCodes.Ldfld
				&& instruction.operand is FieldInfo field
				&& field.Name == name;
		}

		private static bool IsUnconditionalBranch(CodeInstruction instruction)
		{
			// Only the long and short unconditional forms count; leave and conditional jumps do
			// not.
			return instruction.opcode == OpCodes.Br || instruction.opcode == OpCodes.Br_S;
		}

		private static bool IsBranch(CodeInstruction instruction, out Label target)
		{
			if (IsUnconditionalBranch(instruction) && instruction.operand is Label operand)
			{
				target = operand;
				return true;
			}

			target = default(Label);
			return false;
		}

		private static int FindUniqueTarget(
			IList<CodeInstruction> instructions,
			Label target)
		{
			int found = -1;
			for (int i = 0; i < instructions.Count; i++)
			{
				if (instructions[i].labels.Contains(target))
				{
					if (found >= 0)
					{
						return -1;
					}
					found = i;
				}
			}
			return found;
		}

	}
}
