/*
 * Turns the text of a sequence table into an EcRamSequenceParse. Each line loses its # comment and
 * is split on whitespace. A header line opens a block for one tach layout and operation, later
 * lines become steps through TryStep, and a lone } closes the block. EcRamSequenceRules checks
 * each step and each closed block, and the first problem ends the parse with a reason and a line
 * number. Pairs the text leaves out are taken from the fallback set, so the result holds a
 * sequence for every pair in EcRamSequenceSet.Maps and Ops.
 */
using System.Globalization;

namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// Reads the plain-text sequence table that tells the EC RAM backend what to
/// send to the embedded controller.
///
/// <para>
/// The format is a block per tach layout and operation, nine step verbs and no
/// syntax beyond whitespace, <c>#</c> comments and placeholders. An address is
/// written as <c>A:28</c>, as a hex number up to <c>0xFFF</c> or as <c>{reg}</c>.
/// </para>
/// </summary>
internal static class EcRamSequenceParser
{
	/// <param name="text">The file contents.</param>
	/// <param name="fallback">Supplies any sequence the file does not give.</param>
	public static EcRamSequenceParse Parse(string text, EcRamSequenceSet fallback)
	{
		// Only closed, checked blocks land here, so the duplicate test sees only finished blocks.
		Dictionary<(EcRamFanMap, EcRamSequenceOp), IReadOnlyList<EcRamTemplateStep>> found = new();
		List<string> names = new();
		(EcRamFanMap Map, EcRamSequenceOp Op, List<EcRamTemplateStep> Steps, int Line)? open = null;

		// Normalising CRLF first keeps a stray '\r' from sticking to the last word of a line.
		string[] lines = text.Replace("\r\n", "\n").Split('\n');

		for (int i = 0; i < lines.Length; i++)
		{
			// Error lines are 1-based; 0 is kept for failures that belong to no line.
			int line = i + 1;
			string trim = lines[i];

			// A '#' anywhere cuts off the rest of the line, so a placeholder or value cannot
			// contain one.
			int comment = trim.IndexOf('#');

			if (comment >= 0)
				trim = trim[..comment];

			// A null separator array splits on any whitespace, and empty entries are dropped, so
			// blank and comment-only lines give no words.
			string[] w = trim.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);

			if (w.Length == 0)
				continue;

			// Outside a block every line opens one.
			if (open is null)
			{
				// A header is exactly three words, so "800 take{" or "800 take { read A:28" are
				// rejected.
				if (w.Length != 3 || w[2] != "{")
					return Fail(line, "expected a block such as \"800 take {\"");

				EcRamFanMap? map = w[0].ToLowerInvariant() switch
					{
					"classic" => EcRamFanMap.Classic,
					"800" => EcRamFanMap.Series800,
					_ => null
					};

				EcRamSequenceOp? op = w[1].ToLowerInvariant() switch
					{
					"take" => EcRamSequenceOp.Take,
					"setduty" => EcRamSequenceOp.SetDuty,
					"handback" => EcRamSequenceOp.HandBack,
					_ => null
					};

				if (map is null)
					return Fail(line, "\"" + w[0] + "\" is not a tach layout (classic or 800)");

				if (op is null)
					return Fail(line, "\"" + w[1] + "\" is not an operation (take, setduty or handback)");

				if (found.ContainsKey((map.Value, op.Value)))
					return Fail(line, EcRamSequenceRules.BlockName(map.Value, op.Value) + " is given twice");

				// The header line is kept so that block-level errors and an unclosed block point
				// at it.
				open = (map.Value, op.Value, new List<EcRamTemplateStep>(), line);
				continue;
			}

			// The closing brace must stand alone; "} #end" still works because the comment was
			// already cut.
			if (w.Length == 1 && w[0] == "}")
			{
				(EcRamFanMap Map, EcRamSequenceOp Op, List<EcRamTemplateStep> Steps, int Line) block = open.Value;
				// Whole-block rules are checked only here, after every step has passed its own
				// check.
				string? why = EcRamSequenceRules.CheckBlock(block.Op, block.Steps);

				if (why is not null)
					return Fail(block.Line, EcRamSequenceRules.BlockName(block.Map, block.Op) + ": " + why);

				found[(block.Map, block.Op)] = block.Steps;
				names.Add(EcRamSequenceRules.BlockName(block.Map, block.Op));
				open = null;
				continue;
			}

			if (!TryStep(w, out EcRamTemplateStep step, out string? error))
				return Fail(line, error!);

			// The step check depends on the operation of the enclosing block.
			string? stepOut = EcRamSequenceRules.CheckStep(open.Value.Op, step);

			if (stepOut is not null)
				return Fail(line, step + ": " + stepOut);

			// The tuple is copied by Value, but the list inside it is shared, so the step reaches
			// the open block.
			open.Value.Steps.Add(step);

			// The count is checked after adding, so the 65th step fails and is reported on its own
			// line.
			if (open.Value.Steps.Count > 64)
				return Fail(line, $"more than {64} steps in one block");
		}

		if (open is not null)
			return Fail(
				open.Value.Line,
				EcRamSequenceRules.BlockName(open.Value.Map, open.Value.Op) + " is not closed");

		if (found.Count == 0)
			return Fail(0, "no sequence block");

		// Each layout and operation pair is filled from the text if given, otherwise from the
		// fallback.
		Dictionary<(EcRamFanMap, EcRamSequenceOp), IReadOnlyList<EcRamTemplateStep>> rest = new();

		foreach (EcRamFanMap map in EcRamSequenceSet.Maps)
		{
			foreach (EcRamSequenceOp op in EcRamSequenceSet.Ops)
			{
				rest[(map, op)] = found.TryGetValue((map, op), out IReadOnlyList<EcRamTemplateStep>? steps)
					? steps
					: fallback.For(map, op);
			}
		}

		try
		{
			return new EcRamSequenceParse(new EcRamSequenceSet(rest, names), null, 0);
		}
		catch (ArgumentException ex)
		{
			return Fail(0, ex.Message);
		}

	}

	private static EcRamSequenceParse Fail(int line, string why)
	{
		return new EcRamSequenceParse(null, why, line);
	}

	private static bool TryStep(
		string[] w,
		out EcRamTemplateStep step,
		out string? why)
	{
		step = default;
		why = null;

		// Verbs are matched case-insensitively, but placeholders such as {duty} are compared
		// exactly.
		string verb = w[0].ToLowerInvariant();
		int args = w.Length - 1;

		switch (verb)
		{
			case "read":
				// The argument count is checked first, so w[1] exists before TryAddress reads it;
				// TryAddress then supplies its own reason on failure.
				if ((why = Arity(1)) != null || !TryAddress(w[1], out ushort read, out bool readReg, out why))
					return false;

				step = new EcRamTemplateStep(EcRamStepKind.Read, read, 0, 0, 0, 0, readReg ? EcRamSlot.Reg : EcRamSlot.None);
				return true;

			case "write":
				if ((why = Arity(2)) != null || !TryAddress(w[1], out ushort write, out bool writeReg, out why))
					return false;

				// With {duty} the byte stays 0 and the Duty slot marks it to be supplied later.
				bool dutied = w[2] == "{duty}";
				byte value = 0;

				if (!dutied && !TryByte(w[2], out value))
				{
					why = "\"" + w[2] + "\" is not a byte or {duty}";
					return false;
				}

				// Slot flags combine, so "write {reg} {duty}" carries both Reg and Duty.
				step = new EcRamTemplateStep(
					EcRamStepKind.Write,
					write,
					value,
					0,
					0,
					0,
					(writeReg ? EcRamSlot.Reg : EcRamSlot.None) | (dutied ? EcRamSlot.Duty : EcRamSlot.None));
				return true;

			case "verb":
			{
				if ((why = Arity(1)) != null)
					return false;

				string number = w[1].ToUpperInvariant();

				// "0x80", "0X80" and "80" all reduce to "80"; lowercase "c0" matches because of
				// the upper-casing.
				if (number.StartsWith("0X", StringComparison.Ordinal))
					number = number[2..];

				byte? verb80 = number switch
					{
					"80" => 0x80,
					"40" => 0x40,
					"C0" => 0xC0,
					_ => null
					};

				if (verb80 is null)
				{
					why = "a verb is 80, 40 or C0";
					return false;
				}

				step = new EcRamTemplateStep(EcRamStepKind.Verb, 0, verb80.Value, 0, 0, 0, EcRamSlot.None);
				return true;
			}

			case "wait":
				if ((why = Arity(1)) != null)
					return false;

				if (!TryNumber(w[1], out uint wait))
				{
					why = "\"" + w[1] + "\" is not a number of milliseconds";
					return false;
				}

				step = new EcRamTemplateStep(EcRamStepKind.Wait, 0, 0, 0, wait, 0, EcRamSlot.None);
				return true;

			case "poll":
			{
				if ((why = Arity(4)) != null || !TryAddress(w[1], out ushort address, out bool reg, out why))
					return false;

				// Arguments come in the order address, expected value, mask, milliseconds; value
				// and mask must fit a byte.
				if (!TryByte(w[2], out byte expect) ||
					!TryByte(w[3], out byte mask) ||
					!TryNumber(w[4], out uint poll))
				{
					why = "poll takes an address, a value, a mask and milliseconds";
					return false;
				}

				step = new EcRamTemplateStep(EcRamStepKind.Poll, address, expect, mask, poll, 0, reg ? EcRamSlot.Reg : EcRamSlot.None);
				return true;
			}

			case "handback":
				if ((why = Arity(0)) != null)
					return false;

				step = new EcRamTemplateStep(EcRamStepKind.HandBack, 0, 0, 0, 0, 0, EcRamSlot.None);
				return true;

			case "restore":
				if ((why = Arity(1)) != null || !TryAddress(w[1], out ushort restore, out bool restoreReg, out why))
					return false;

				step = new EcRamTemplateStep(EcRamStepKind.Restore, restore, 0, 0, 0, 0, restoreReg ? EcRamSlot.Reg : EcRamSlot.None);
				return true;

			case "setbit":
			case "clearbit":
			{
				if ((why = Arity(2)) != null || !TryAddress(w[1], out ushort target, out bool targetReg, out why))
					return false;

				// Bit steps need a fixed address, so the {reg} placeholder is refused here.
				if (targetReg)
				{
					why = verb + " works on A:00 or 0x80F, not {reg}";
					return false;
				}

				bool bitSymbolic = w[2] == "{bit}";
				uint bit = 0;

				// "8" is a number but fails the range, giving the same message as a non-number.
				if (!bitSymbolic && (!TryNumber(w[2], out bit) || bit > 7))
				{
					why = "\"" + w[2] + "\" is not a bit (0 to 7) or {bit}";
					return false;
				}

				// The cast is lossless because bit is at most 7; with {bit} it stays 0 and the Bit
				// slot is set.
				step = new EcRamTemplateStep(
					verb == "setbit" ? EcRamStepKind.SetBit : EcRamStepKind.ClearBit,
					target,
					0,
					0,
					0,
					(byte)bit,
					bitSymbolic ? EcRamSlot.Bit : EcRamSlot.None);
				return true;
			}

			default:
				why = "\"" + w[0] + "\" is not a step a sequence may hold (read, write, verb, wait, poll, handback, restore, setbit, clearbit)";
				return false;
		}

		string? Arity(int n)
		{
			// Counts only the words after the verb, e.g. "poll A:28 1" yields "poll takes 4
			// arguments".
			return args == n ? null : verb + " takes " + n + (n == 1 ? " argument" : " arguments");
		}
	}

	/// <summary>
	/// An address written as <c>A:28</c>, as a hex number up to <c>0xFFF</c>
	/// (<c>0x8F0</c>) or as the token that stands for the register in hand.
	/// </summary>
	private static bool TryAddress(string s, out ushort address, out bool reg, out string? why)
	{
		address = 0;
		reg = false;
		why = null;

		if (s == "{reg}")
		{
			reg = true;
			return true;
		}

		if (s.Length == 4 && s[1] == ':' && IsHex(s[0]) && IsHex(s[2]) && IsHex(s[3]))
		{
			// The first character is the top nibble of a 12-bit address: "A:28" gives 0xA00 | 0x20
			// | 0x8 = 0xA28.
			address = (ushort)((HexValue(s[0]) << 8) | (HexValue(s[2]) << 4) | HexValue(s[3]));
			return true;
		}

		// Length 3 to 6 allows one to four hex digits after the prefix, so int.Parse cannot
		// overflow; "0x1000" parses to 4096 and then fails the 0xFFF limit.
		if (s.Length is >= 3 and <= 6 &&
			(s.StartsWith("0x", StringComparison.Ordinal) || s.StartsWith("0X", StringComparison.Ordinal)) &&
			s[2..].All(IsHex))
		{
			int number = int.Parse(s[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture);

			if (number > 0xFFF)
			{
				why = "\"" + s + "\" is past 0xFFF";
				return false;
			}

			address = (ushort)number;
			return true;
		}

		why = "\"" + s + "\" is not an address (A:28, 0x260 or {reg})";
		return false;
	}

	private static bool TryByte(string s, out byte value)
	{
		value = 0;
		// The last clause only stores the cast byte and always yields true; value is set only
		// after the range test passes.
		return TryNumber(s, out uint number) && number <= 0xFF && ((value = (byte)number) == number || true);
	}

	private static bool TryNumber(string s, out uint value)
	{
		value = 0;

		// A bare "0x" fails because at least one hex digit must follow the prefix.
		if (s.StartsWith("0x", StringComparison.Ordinal) || s.StartsWith("0X", StringComparison.Ordinal))
			return s.Length > 2 &&
				s[2..].All(IsHex) &&
				uint.TryParse(s[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);

		// Only ASCII digits are accepted, so signs and spaces fail; an empty string passes All but
		// fails TryParse, and values past uint.MaxValue fail too.
		return s.All(char.IsAsciiDigit) &&
			uint.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out value);
	}

	private static bool IsHex(char c) => char.IsAsciiHexDigit(c);

	private static int HexValue(char c)
	{
		// Callers test the character with IsHex first, so this parse does not throw.
		return int.Parse(c.ToString(), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
	}
}
