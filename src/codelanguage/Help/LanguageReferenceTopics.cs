/*
 * Builds the help-reference pages for the DM-style language shown in the examples, covering
 * operators and basic syntax, as a lazily produced sequence of topic objects. A private table of
 * operator records drives most of the output. Create walks that table in order and turns each
 * record into a page, taking operand text from DescribeOperands and a see-also list from Related,
 * both keyed on the record's short id. After the table it appends hand-written pages for output,
 * input, parent and current-proc calls, operator overloading and a group of syntax basics. Nothing
 * is cached, so every enumeration builds new topic objects.
 */
using System.Collections.Generic;

namespace codelanguage;

/// <summary>Task-oriented language syntax pages with small beginner and expert examples.</summary>
internal static class LanguageReferenceTopics
{
    /// <summary>
    /// One row of the operator table. Id is a short slug with several jobs: prefixed with
    /// "operator-" it becomes the topic Id, and unprefixed it is the key that DescribeOperands and
    /// Related match on. Name is the symbol placed in front of " operator" in the title. Summary is
    /// shown twice on the page. Syntax fills the Format section. Beginner and Expert are code text
    /// whose lines are separated by "\n" escapes.
    /// </summary>
    private sealed record OperatorPage(
        string Id,
        string Name,
        string Summary,
        string Syntax,
        string Beginner,
        string Expert);

    /// <summary>
    /// Drives the operator pages, and array order is the order Create yields them in. An Id needs
    /// an exact match in DescribeOperands or Related to get specific text; any other value,
    /// including a misspelling, quietly falls through to their default arms. Ids must stay distinct
    /// because they become topic Ids, but Names may repeat: "bit-and" and "reference" are both
    /// "&amp;" and get the same title under different Ids.
    /// </summary>
    private static readonly OperatorPage[] Operators =
    [
        new("add", "+", "Adds numbers, joins text, or combines supported values.",
            "A + B",
            "world << 2 + 3  // 5",
            "var/list/combined = list(1, 2) + list(2, 3)  // list union behavior is value-type dependent"),
        new("subtract", "-", "Subtracts the right operand from the left; unary minus negates a value.",
            "A - B; -A",
            "world << 9 - 4  // 5",
            "var/delta = current_health - previous_health\nvar/negative_delta = -delta"),
        new("multiply", "*", "Multiplies two values.",
            "A * B",
            "world << 6 * 7  // 42",
            "var/damage = weapon_power * strength_multiplier"),
        new("divide", "/", "Divides the left operand by the right operand.",
            "A / B",
            "world << 12 / 3  // 4",
            "var/ratio = total > 0 ? part / total : 0"),
        new("modulo", "%", "Returns the remainder after division.",
            "A % B",
            "world << 17 % 5  // 2",
            "if((world.time % 10) == 0)\n    world << \"One second boundary\""),
        new("power", "**", "Raises the left operand to the power of the right operand.",
            "A ** B",
            "world << 2 ** 3  // 8",
            "var/area = width ** 2\nvar/volume = width ** 3"),
        new("equal", "==", "Tests whether two values are equal.",
            "A == B",
            "if(score == 10) world << \"Perfect score\"",
            "if(target && target.type == expected_type)\n    process(target)"),
        new("not-equal", "!=", "Tests whether two values are not equal.",
            "A != B",
            "if(answer != 42) world << \"Try again\"",
            "if(!isnull(target) && target != usr)\n    target << \"You were selected.\""),
        new("less", "<", "Tests whether the left value is less than the right value.",
            "A < B",
            "if(health < 10) world << \"Low health\"",
            "for(var/i = 1, i < items.len + 1, i++)\n    inspect(items[i])"),
        new("less-equal", "<=", "Tests whether the left value is less than or equal to the right value.",
            "A <= B",
            "if(age <= 12) world << \"Child\"",
            "if(minimum <= value && value <= maximum)\n    return 1"),
        new("greater", ">", "Tests whether the left value is greater than the right value.",
            "A > B",
            "if(score > 100) world << \"New record\"",
            "if(current_load > max_load)\n    reject_request()"),
        new("greater-equal", ">=", "Tests whether the left value is greater than or equal to the right value.",
            "A >= B",
            "if(level >= 5) unlock_feature()",
            "if(credits >= price && item_available)\n    complete_purchase()"),
        new("logical-and", "&&", "Returns a truthy result only when both operands are truthy; evaluation short-circuits.",
            "A && B",
            "if(key && door_unlocked) open_door()",
            "if(user && user.client && user.client.is_ready)\n    start_session(user)"),
        new("logical-or", "||", "Returns a truthy result when either operand is truthy; evaluation short-circuits.",
            "A || B",
            "var/name = nickname || \"Guest\"",
            "if(isnull(config) || config == \"\")\n    config = default_config"),
        new("logical-not", "!", "Negates the truth value of an expression.",
            "!A",
            "if(!door_open) world << \"The door is shut.\"",
            "if(!target || !istype(target, /mob))\n    return null"),
        new("bit-and", "&", "Performs bitwise AND on numbers; list operands have collection semantics in DM.",
            "A & B",
            "world << (7 & 3)  // 3",
            "var/permissions = user_flags & required_flags\nif(permissions == required_flags) grant_access()"),
        new("bit-or", "|", "Performs bitwise OR on numbers; list operands have collection semantics in DM.",
            "A | B",
            "world << (4 | 1)  // 5",
            "flags = flags | FLAG_VISIBLE | FLAG_INTERACTIVE"),
        new("bit-xor", "^", "Performs bitwise exclusive OR on numbers.",
            "A ^ B",
            "world << (7 ^ 3)  // 4",
            "var/toggled = current_flags ^ changed_flag"),
        new("bit-not", "~", "Inverts bits in a numeric value.",
            "~A",
            "world << ~0",
            "var/without_flag = flags & ~FLAG_HIDDEN"),
        new("shift-left", "<<", "Shifts numeric bits left; in statement context DM also uses << for output.",
            "A << B",
            "world << (1 << 3)  // 8",
            "var/packed = (red << 16) | (green << 8) | blue"),
        new("shift-right", ">>", "Shifts numeric bits right; in statement context DM also uses >> for input.",
            "A >> B",
            "world << (16 >> 2)  // 4",
            "var/channel = (packed_color >> 16) & 255"),
        new("assign", "=", "Assigns a value to a variable or writable expression.",
            "A = B",
            "var/count = 3\ncount = 4",
            "var/list/cache = list()\ncache[key] = compute_value(key)"),
        new("add-assign", "+=", "Adds the right value to a variable and stores the result.",
            "A += B",
            "var/count = 2\ncount += 3",
            "for(var/i = 1, i <= 5, i += 1)\n    total += values[i]"),
        new("subtract-assign", "-=", "Subtracts the right value from a variable and stores the result.",
            "A -= B",
            "var/ammo = 8\nammo -= 1",
            "health -= max(0, incoming_damage - armor)"),
        new("multiply-assign", "*=", "Multiplies a variable by the right value and stores the result.",
            "A *= B",
            "var/score = 5\nscore *= 2",
            "damage *= critical ? critical_multiplier : 1"),
        new("divide-assign", "/=", "Divides a variable by the right value and stores the result.",
            "A /= B",
            "var/half = 10\nhalf /= 2",
            "if(scale != 0)\n    width /= scale"),
        new("mod-assign", "%=", "Stores the remainder of a variable divided by a value.",
            "A %= B",
            "var/index = 11\nindex %= 4",
            "next_slot = (current_slot + 1) % slot_count"),
        new("increment", "++", "Increments a numeric variable by one.",
            "A++; ++A",
            "var/count = 0\ncount++",
            "for(var/i = 0, i < items.len, i++)\n    inspect(items[i + 1])"),
        new("decrement", "--", "Decrements a numeric variable by one.",
            "A--; --A",
            "var/count = 3\ncount--",
            "while(remaining > 0)\n    process_one()\n    --remaining"),
        new("conditional", "?", "Selects one of two expressions based on a truthy condition.",
            "Condition ? IfTrue : IfFalse",
            "var/label = score >= 10 ? \"Pass\" : \"Try again\"",
            "var/ratio = denominator ? numerator / denominator : 0"),
        new("in", "in", "Tests membership in a list or contents collection.",
            "Value in List",
            "if(\"key\" in inventory) world << \"Found it\"",
            "if(!(candidate in reserved_names) && candidate)\n    reserved_names += candidate"),
        new("dot", ".", "Reads a member or invokes a proc on an object.",
            "Object.member",
            "world << usr.name",
            "var/result = target.CalculateDamage(source)"),
        new("colon", ":", "Dynamically accesses a member or proc on an object.",
            "Object:member",
            "world << usr:name",
            "var/result = call(target, proc_name)(arglist(args))"),
        new("path", "/", "Separates components in a type path; path values can also be used with new.",
            "/type/subtype",
            "var/obj/item/key = new /obj/item/key",
            "var/typepath = /obj/item/key\nvar/obj/item/created = new typepath"),
        new("index", "[]", "Reads or writes an indexed list item.",
            "List[index]",
            "var/list/names = list(\"Ada\", \"Lin\")\nworld << names[1]",
            "var/list/by_id = list()\nby_id[record.id] = record\nvar/found = by_id[requested_id]"),
        new("parentheses", "()", "Groups expressions or invokes a proc with arguments.",
            "(expression); proc(arguments)",
            "world << (2 + 3) * 4",
            "var/result = clamp(round(raw_score * multiplier), minimum, maximum)"),
        new("mod-vector", "%%", "Performs the DM %% modulo operation, including its vector and pixloc overloads.",
            "A %% B",
            "world << (17 %% 5)",
            "var/vector/remainder = position %% vector(tile_width, tile_height)"),
        new("equiv", "~=", "Tests equivalence using DM's value-equivalence semantics.",
            "A ~= B",
            "if(user_input ~= \"yes\") accept()",
            "if(saved_settings ~= default_settings)\n    migrate_settings(saved_settings)"),
        new("not-equiv", "~!", "Tests whether two values are not equivalent.",
            "A ~! B",
            "if(answer ~! expected) retry()",
            "if(current_config ~! baseline_config)\n    report_config_change()"),
        new("compare", "<=>", "Compares two values and returns a negative, zero, or positive result.",
            "A <=> B",
            "world << (3 <=> 8)",
            "proc/compare_score(a, b)\n    return a <=> b"),
        new("not-equal-angle", "<>", "A not-equal comparison spelling recognized by DM syntax.",
            "A <> B",
            "if(count <> 0) world << count",
            "if(target <> null && target.health > 0)\n    select_target(target)"),
        new("coalesce-assign", "||=", "Assigns the right value only when the left value is false or empty.",
            "A ||= B",
            "var/name\nname ||= \"Guest\"",
            "cache[key] ||= build_value(key)"),
        new("and-assign", "&&=", "Combines a value with logical AND and assigns the result.",
            "A &&= B",
            "var/allowed = 1\nallowed &&= user_is_admin",
            "request_valid &&= resource_available"),
        new("xor-logical", "^^", "Returns true when exactly one operand is truthy.",
            "A ^^ B",
            "world << (true ^^ false)",
            "if((is_admin ^^ is_moderator) && user.client)\n    grant_special_access(user)"),
        new("bit-and-assign", "&=", "Performs bitwise AND and stores the result.",
            "A &= B",
            "var/flags = 7\nflags &= 3",
            "permissions &= allowed_permissions"),
        new("bit-or-assign", "|=", "Performs bitwise OR and stores the result.",
            "A |= B",
            "var/flags = 1\nflags |= 4",
            "appearance_flags |= KEEP_TOGETHER | RESET_COLOR"),
        new("bit-xor-assign", "^=", "Performs bitwise XOR and stores the result.",
            "A ^= B",
            "var/flags = 3\nflags ^= 1",
            "user_flags ^= changed_permission_mask"),
        new("shift-left-assign", "<<=", "Shifts a number left and stores the result.",
            "A <<= B",
            "var/value = 1\nvalue <<= 4",
            "var/packed = red\npacked <<= 8\npacked |= green"),
        new("shift-right-assign", ">>=", "Shifts a number right and stores the result.",
            "A >>= B",
            "var/value = 32\nvalue >>= 3",
            "var/green = (packed_color >> 8) & 255"),
        new("power-assign", "**=", "Raises a variable to a power and stores the result.",
            "A **= B",
            "var/value = 2\nvalue **= 3",
            "scale **= exponent"),
        new("mod-vector-assign", "%%=", "Applies the DM %% modulo operation and stores the result.",
            "A %%= B",
            "var/remaining = 17\nremaining %%= 5",
            "position %%= vector(tile_width, tile_height)"),
        new("null-member", "?.", "Reads or calls a member only when the left value is not null.",
            "Object?.member",
            "world << usr?.name",
            "var/result = target?.GetOwner()?.name"),
        new("null-dynamic-member", "?:", "Dynamically accesses a member only when the left value is not null.",
            "Object?:member",
            "world << target?:name",
            "var/value = call(target, proc_name)?:(arglist(args))"),
        new("null-index", "?[]", "Indexes a list only when the list value is not null.",
            "List?[index]",
            "world << inventory?[1]",
            "var/value = cache?[key]"),
        new("proc-reference", "::", "References a proc or variable from a specific type in supported DM syntax.",
            "Type::proc()",
            "var/base_proc = /mob::Login()",
            "var/call_parent = call(src, /mob::Login())\ncall_parent()"),
        new("named-assign", ":=", "Assigns a name/value pair in supported named-argument contexts.",
            "name := value",
            "new/obj/item(name = \"Key\")",
            "call(target, proc_name)(arglist(list(\"name\" = value)))"),
        new("reference", "&", "Creates a pointer/reference to a variable or list value in DM versions that support pointers.",
            "&value",
            "var/reference = &count",
            "var/list/pointers = list(&src.name, &src.loc)"),
        new("pointer-deref", "* pointer operator", "Dereferences a pointer to read or write its referenced value.",
            "*pointer",
            "var/p = &count\nworld << *p",
            "var/p = &src.health\n*p = max(0, *p - incoming_damage)"),
        new("arrow", "->", "Arrow form used by pointer/member syntax in supported contexts.",
            "pointer->member",
            "var/p = &src.name",
            "// Pointer dereference syntax is context-sensitive."),
        new("coalesce", "??", "Returns the left value unless it is null, otherwise returns the right value.",
            "A ?? B",
            "var/name = saved_name ?? \"Guest\"",
            "var/config = cache[key] ?? load_config(key)")
    ];

    /// <summary>Creates operator pages with syntax, behavior, examples, and compatibility notes.</summary>
    public static IEnumerable<ReferenceTopic> Create()
    {
        // Emits one page per table row before any of the hand-written pages below. As an iterator,
        // this loop runs only while the caller enumerates, and it restarts from the first row on
        // each new enumeration.
        foreach (OperatorPage op in Operators)
        {
            // For the row ("add", "+", ...) this yields Id "operator-add" and Title "+ operator".
            // That Id is the form the operator-overloading page further down lists in its SeeAlso.
            // Categories and Sections use collection-initializer syntax, so C# calls Add on the
            // collections the new topic already holds rather than assigning new ones. Summary
            // fills both the Summary property and the "What it does" section. The Compatibility
            // paragraph is the same text on every operator page.
            yield return new ReferenceTopic
            {
                Id = "operator-" + op.Id,
                Title = op.Name + " operator",
                Summary = op.Summary,
                Categories = { "operators" },
                SeeAlso = Related(op.Id),
                Sections =
                {
                    new Section("Format", [new ParagraphContentLine(op.Syntax)]),
                    new Section("What it does", [new ParagraphContentLine(op.Summary)]),
                    new Section("Operands", [new ParagraphContentLine(DescribeOperands(op))]),
                    new Section("Beginner example", [new CodeContentLine(op.Beginner)]),
                    new Section("Expert example", [new CodeContentLine(op.Expert)]),
                    new Section("Compatibility", [new ParagraphContentLine("DM overloads many operators on datums. Craft++ support can differ by operator; check the current parity matrix before depending on overload behavior.")])
                }
            };
        }
        // Written by hand instead of coming from the table, so its Id has no "operator-" prefix.
        // "output-operator" is the exact id that Related returns for the shift operators, which
        // links those pages here. Its SeeAlso is a literal string and does not go through Related.
        // It has only Format and two example sections, with no Operands or Compatibility section.
        yield return new ReferenceTopic
        {
            Id = "output-operator",
            Title = "<< output operator",
            Summary = "Sends values to a mob, client, world, or other output destination.",
            Categories = { "operators" },
            SeeAlso = "client,world,mob,output,browse",
            Sections =
            {
                new Section("Format", [new ParagraphContentLine("destination << value")]),
                new Section("Beginner example", [new CodeContentLine("usr << \"Hello!\"")]),
                new Section("Expert example", [new CodeContentLine("for(var/mob/player/M in viewers(usr))\n    M << \"A bell rings nearby.\"")])
            }
        };
        // Pairs with the output page and is also a target of the shift operators' see-also list.
        // Its Format shows the `source >> destination` statement form, while both examples read
        // input with the input() proc instead of >>.
        yield return new ReferenceTopic
        {
            Id = "input-operator",
            Title = ">> input operator",
            Summary = "Reads a value from an input-capable destination using DM statement syntax.",
            Categories = { "operators" },
            SeeAlso = "client,input,prompt,alert",
            Sections =
            {
                new Section("Format", [new ParagraphContentLine("source >> destination")]),
                new Section("Beginner example", [new CodeContentLine("var/name = input(usr, \"Choose a name\") as text")]),
                new Section("Expert example", [new CodeContentLine("var/choice = input(usr, \"Choose an item\") as null|anything in inventory\nif(choice in inventory)\n    use_item(choice)")])
            }
        };
        // Listed under two categories, so it belongs to both the proc and operator groupings. Its
        // Id "parent-call" is referenced by the type-inheritance syntax page and by the
        // current-proc-call page, both yielded below.
        yield return new ReferenceTopic
        {
            Id = "parent-call",
            Title = "..()",
            Summary = "Invokes the inherited implementation of the current proc or verb.",
            Categories = { "procs", "operators" },
            SeeAlso = "proc,override,Login(),Logout(),mob,client",
            Sections =
            {
                new Section("Format", [new ParagraphContentLine("..(arguments)")]),
                new Section("Beginner example", [new CodeContentLine("mob/player/Login()\n    ..()\n    world << \"Welcome, [src.name]!\"")]),
                new Section("Expert example", [new CodeContentLine("mob/player/Move(NewLoc, Dir)\n    if(!..()) return 0\n    record_movement(src, NewLoc, Dir)\n    return 1")])
            }
        };
        // Its SeeAlso names four operator pages by their full "operator-" ids, which match only
        // because of the prefix added at the topic construction above. If that prefix changed,
        // these links would no longer match any Id this class produces. Its first section is "How
        // it works" instead of "Format".
        yield return new ReferenceTopic
        {
            Id = "operator-overloading",
            Title = "Operator overloading",
            Summary = "Defines operator procedures on a type so expressions can use that type's values.",
            Categories = { "operators", "procs", "types" },
            SeeAlso = "operator-add,operator-subtract,operator-multiply,operator-equal,datum,proc",
            Sections =
            {
                new Section("How it works", [new ParagraphContentLine("Define a proc named operator followed by the operator symbol on a type. When that type is the left operand, the expression can dispatch to that proc.")]),
                new Section("Beginner example", [new CodeContentLine("datum/score\n    var/value = 0\n    proc/operator+(datum/score/other)\n        var/datum/score/result = new\n        result.value = value + other.value\n        return result")]),
                new Section("Expert example", [new CodeContentLine("datum/vector2\n    var/x = 0\n    var/y = 0\n    proc/operator*(scale)\n        var/datum/vector2/result = new\n        result.x = x * scale\n        result.y = y * scale\n        return result")])
            }
        };
        // Each tuple is read by position: Item1 is the topic Id, Item2 the title, Item3 the
        // one-line description, Item4 the beginner code and Item5 a comma-separated SeeAlso list.
        // Reordering the elements of a tuple silently moves text into the wrong property, because
        // all five are strings.
        foreach (var item in new[]
        {
            ("comments", "Comments", "Comments explain code and are ignored during execution.", "// A single-line comment\n/* A block comment */", "strings,syntax"),
            ("strings", "Text strings", "Double-quoted text values support escapes and embedded expressions.", "var/name = \"Ada\"\nworld << \"Hello, [name]!\"", "interpolation,text,copytext"),
            ("interpolation", "String interpolation", "Square-bracket expressions inside quoted strings are evaluated and inserted.", "world << \"[usr.name] has [usr.contents.len] items.\"", "strings,proc,var"),
            ("numbers", "Number literals", "Integer and decimal values used in expressions.", "var/count = 12\nvar/ratio = 0.75", "operators,var,round"),
            ("type-paths", "Type paths", "Slash-separated paths identify built-in and user-defined types.", "var/obj/item/key = new/obj/item/key()", "new,type-inheritance,datum"),
            ("type-inheritance", "Type inheritance", "A child type inherits vars and procs from its parent type.", "mob/player : mob\n    var/score = 0", "parent-call,override,datum"),
            ("proc-arguments", "Procedure arguments", "Arguments pass values into a proc; defaults and named calls are supported.", "proc/greet(name = \"friend\")\n    world << \"Hello, [name]!\"", "proc,arguments,arglist"),
            ("identifiers", "Names and identifiers", "Identifiers name variables, procedures, types, labels, and constants.", "var/player_name = \"Ada\"\nproc/show_name()\n    world << player_name", "var,proc,type-paths")
        })
        {
            // Item3 serves as both the Summary and the Syntax section text. Every page in this
            // group gets the same generic expert snippet; only the beginner example differs from
            // one entry to the next.
            yield return new ReferenceTopic
            {
                Id = item.Item1,
                Title = item.Item2,
                Summary = item.Item3,
                Categories = { "syntax" },
                SeeAlso = item.Item5,
                Sections =
                {
                    new Section("Syntax", [new ParagraphContentLine(item.Item3)]),
                    new Section("Beginner example", [new CodeContentLine(item.Item4)]),
                    new Section("Expert example", [new CodeContentLine("proc/reference_example(value)\n    if(isnull(value)) return \"(none)\"\n    return \"Value: [value]\"")])
                }
            };
        }
        // The last topic yielded. Its SeeAlso points back to "parent-call", which sits earlier in
        // the sequence, so a caller that stops enumerating early will have the link's target but
        // not this page.
        yield return new ReferenceTopic
        {
            Id = "current-proc-call",
            Title = ".()",
            Summary = "Calls the currently running proc again, commonly for recursion.",
            Categories = { "procs", "syntax" },
            SeeAlso = "parent-call,proc,arguments,return",
            Sections =
            {
                new Section("Format", [new ParagraphContentLine(".(arguments)")]),
                new Section("Beginner example", [new CodeContentLine("proc/countdown(n)\n    if(n <= 0) return 0\n    world << n\n    return .(n - 1)")]),
                new Section("Expert example", [new CodeContentLine("proc/factorial(n)\n    if(n <= 1) return 1\n    return n * .(n - 1)")])
            }
        };
    }

    /// <summary>
    /// Only the Operands section of table pages uses this, and the result depends on Id alone. For
    /// example, "mod-vector-assign" is in the first arm and gets the writable-destination text,
    /// while "power", "logical-and", "xor-logical" and "not-equal-angle" match no arm and get the
    /// generic binary A/B text. The text under "pointer-deref" and the other unary arms speaks of a
    /// single operand, so an id must go into one of those arms to avoid the two-operand wording. C#
    /// rejects a pattern that an earlier arm already covers, so each id can match at most one arm.
    /// </summary>
    private static string DescribeOperands(OperatorPage op) =>
        op.Id switch
        {
            "assign" or "add-assign" or "mod-assign" or "and-assign" or "subtract-assign"
                or "multiply-assign" or "coalesce-assign" or "divide-assign" or "bit-or-assign"
                or "bit-and-assign" or "bit-xor-assign" or "shift-left-assign" or "mod-vector-assign"
                or "shift-right-assign" or "power-assign" =>
                "A is the writable destination (a variable or writable member/list slot); B is the expression whose value is stored or combined with it. The left side must be assignable, not just any computed value.",
            "increment" or "decrement" =>
                "A is the numeric variable or writable slot to change. Prefix and postfix forms differ in whether the expression evaluates to the new or previous value.",
            "conditional" =>
                "The condition before ? is tested first. The expression before : is selected when it is true; the expression after : is selected when it is false.",
            "pointer-deref" or "logical-not" or "bit-not" =>
                "A is the single operand. The operator changes its truth value, bits, or pointer access as described above.",
            "null-index" or "index" =>
                "List is the collection being indexed and index is its key or position. DM lists use 1-based positional access; associative entries are accessed by key. The null-index form skips access when List is null.",
            "null-member" or "dot" =>
                "Object is the value to the left of the dot and member is the variable or proc name to access. The null-safe form skips the access when Object is null.",
            "null-dynamic-member" =>
                "Object is the receiver and member is selected dynamically. Optional call arguments follow the member expression; access is skipped when Object is null.",
            "in" =>
                "A is the candidate value and B is the list or collection searched for it. In a for-in loop, the variable before in receives each iterated value.",
            "shift-left" =>
                "A is the number to shift and B is the number of bit positions. In statement form, << is also output syntax; parentheses make a numeric shift unambiguous.",
            "shift-right" =>
                "A is the number to shift and B is the number of bit positions. In statement form, >> is also input syntax; parentheses make a numeric shift unambiguous.",
            "proc-reference" =>
                "Type is the type path that owns the referenced member; proc() is the member being selected. The result is a proc reference in supported contexts.",
            "named-assign" =>
                "name identifies the named argument and value is its expression. The receiving proc must accept that parameter name.",
            "reference" =>
                "value must be a storage location whose address can be taken; the result refers to that location rather than copying its current value.",
            "arrow" =>
                "The left side is a pointer and member names the pointed-to member. Use only in contexts where pointer member access is supported.",
            "coalesce" =>
                "A is evaluated first and returned when it is not null; B is evaluated only when A is null.",
            "parentheses" =>
                "The expression inside the parentheses is evaluated as a group. Parentheses can also enclose proc arguments or control-flow conditions.",
            "path" =>
                "Path segments name a type or resource hierarchy. A leading slash starts at the root; a relative path is interpreted from its current type context.",
            "colon" =>
                "The meaning depends on its surrounding construct; commonly it separates a condition from a branch or a key from a value. Use the syntax of the enclosing construct.",
            _ =>
                "For a binary form, A is the left expression and B is the right expression. Each operand must have a value accepted by the operation; the result and supported overloads are described above.",
        };

    /// <summary>
    /// Receives the unprefixed table id, not the "operator-" topic Id, so its labels have to match
    /// the short slugs. For example, "shift-left-assign" returns
    /// "output-operator,input-operator,syntax", linking to the two hand-written pages. "assign",
    /// "power-assign", "coalesce-assign", "and-assign", "increment", "in" and "path" match no arm,
    /// so they take the default "syntax,var,proc". The returned string goes straight into SeeAlso
    /// as a comma-separated list.
    /// </summary>
    private static string Related(string id) =>
        id switch
        {
            "add" or "subtract" or "multiply" or "divide" or "modulo" or "power" or "mod-vector" => "syntax,vector,pixloc,matrix",
            "equal" or "equiv" or "less-equal" or "not-equal" or "not-equiv" or "less" or "greater" or "compare" or "greater-equal" or "not-equal-angle" => "if,in,syntax",
            "logical-or" or "logical-and" or "logical-not" or "xor-logical" => "if,while,syntax",
            "add-assign" or "mod-assign" or "divide-assign" or "subtract-assign" or "multiply-assign" or "mod-vector-assign" => "var,operators-index,vector",
            "bit-or" or "bit-and" or "bit-xor" or "bit-not" or "bit-or-assign" or "bit-and-assign" or "bit-xor-assign" => "syntax,var",
            "shift-left" or "shift-right" or "shift-left-assign" or "shift-right-assign" => "output-operator,input-operator,syntax",
            "output-operator" => "client,world,mob,browse",
            "input-operator" => "client,input,prompt,alert",
            "coalesce" or "null-index" or "null-member" or "conditional" or "null-dynamic-member" => "null,syntax,if",
            "dot" or "index" or "colon" or "parentheses" or "proc-reference" => "proc,var,type-paths",
            _ => "syntax,var,proc"
        };
}
