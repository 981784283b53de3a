using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace codelanguage
{
    public sealed class CraftIrInstruction
    {
        public int Offset { get; init; }
        public CraftIrOpCode OpCode { get; init; }
        public string Operand { get; init; }
        public int Argument { get; init; }
        public List<string> ArgumentNames { get; init; }
        /// <summary>Source line of the statement this instruction starts (0 inside a statement); the VM reports it to an attached debugger.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public int Line { get; init; }

        public override string ToString()
        {
            string operand = string.IsNullOrEmpty(Operand) ? "" : " " + Operand;
            string arg = Argument == 0 ? "" : $" [{Argument}]";
            return $"{Offset:D4}: {OpCode}{operand}{arg}";
        }
    }

    public sealed class CraftIrModule
    {
        public string Format { get; set; } = "Craft++ IR";
        public int Version { get; set; } = 1;
        public List<string> Constants { get; set; } = new();
        public List<CraftIrInstruction> Instructions { get; set; } = new();

        /// <summary>
        /// Runtime-only storage for inline lambda closures; it is never
        /// serialised to JSON (see <see cref="JsonIgnoreAttribute"/>).
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, LambdaExpr> RuntimeLambdas { get; } = new();

        public string Disassemble() =>
            string.Join(System.Environment.NewLine,
                Instructions.Select(i => i.ToString()));
    }
}
