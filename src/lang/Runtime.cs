/*
 * Exception types carry a returned or thrown CraftValue, a label, or a message, and
 * InterpreterResult gathers a run's success flag, output, parse errors, warnings and exception.
 */
using System;
using System.Collections.Generic;

namespace codelanguage
{
	public class ReturnException : Exception
	{
		public CraftValue Value { get; }

		public ReturnException(CraftValue value) : base("return")
		{
			Value = value;
		}
	}

	public class BreakException : Exception
	{
		public BreakException() : base("break")
		{
		}
	}

	public class ContinueException : Exception
	{
		public ContinueException() : base("continue")
		{
		}
	}

	public class GotoException : Exception
	{
		public string Label { get; }

		public GotoException(string label) : base("goto " + label)
		{
			Label = label;
		}
	}

	public class DmThrowException : Exception
	{
		public CraftValue Value { get; }

		/// <summary>
		/// The message concatenates the value, so it uses CraftValue's string form, and a null
		/// value gives just "throw ".
		/// </summary>
		public DmThrowException(CraftValue value) : base("throw " + value)
		{
			Value = value;
		}
	}

	public class DmCrashException : Exception
	{
		public DmCrashException(string message) : base(message)
		{
		}
	}

	public class InterpreterResult
	{
		public bool Success { get; set; }
		/// <summary>
		/// These defaults are empty rather than null, so callers can read them without null checks
		/// unless null is assigned.
		/// </summary>
		public string Output { get; set; } = "";
		public IReadOnlyList<ParseError> ParseErrors { get; set; } = Array.Empty<ParseError>();
		public IReadOnlyList<string> Warnings { get; set; } = Array.Empty<string>();
		/// <summary>
		/// Error has no default, so it stays null until set.
		/// </summary>
		public Exception Error { get; set; }
	}
}
