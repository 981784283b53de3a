/*
 * Defines every token kind for the DM language as a single enum, grouped as keywords, operators,
 * further keywords, preprocessor directives, literals and special markers. No member has an
 * explicit value, so each one's integer value is its position in declaration order, starting at
 * zero with Include; inserting or reordering a member renumbers every member after it.
 */
using System;
using System.Collections.Generic;

namespace codelanguage
{
    /// <summary>
    /// Token types for DM language
    /// </summary>
    public enum TokenType
    {
        // Keywords
        Include, Var, If, Else, For, While, Return, New, This,
        Public, Private, Protected, Static, Const, Void, True, False, Null,
        Proc, Verb, Turf, Mob, Obj, Datum, Area, World, Matrix, Color,
        Savefile, Topic, Num, Text, List, Icon, Sound,
        Image, Client, Regex,
        
        // Operators
        Plus, Minus, Star, StarStar, Slash, Percent, Equal, PlusEqual, 
        /// <summary>
        /// Each compound assignment operator has its own member, separate from its plain operator.
        /// </summary>
        MinusEqual, StarEqual, StarStarEqual, SlashEqual, PercentEqual,
        EqualEqual, NotEqual, Less, Greater, LessEqual, GreaterEqual,
        LessGreater, And, Or, Not, Assign, PlusPlus, MinusMinus,
        LeftParen, RightParen, LeftBrace, RightBrace, LeftBracket, RightBracket,
        Semicolon, Comma, Dot, Colon, Question, LessLess, GreaterGreater,
        DotDot, Ampersand, Pipe, Caret, Tilde, AmpersandAmpersand, PipePipe, CaretCaret,
        Coalesce, ColonColon, PercentPercent, PercentPercentEqual,
        TildeEqual, TildeExclaim, LessGreaterEqual, AmpersandEqual, PipeEqual, CaretEqual,
        LessLessEqual, GreaterGreaterEqual, AmpersandAmpersandEqual, PipePipeEqual, ColonEqual,
        /// <summary>
        /// The question-prefixed forms are members of their own, distinct from Question.
        /// </summary>
        QuestionDot, QuestionColon, QuestionLeftBracket, Arrow, At,

        // Further keywords
        In, Out, Del, Break, Continue, Spawn, Switch, Do, Goto, Label, To, As,
        Set, Default, Case, Global, Local, Tmp,
        Try, Catch, Throw, Override,
        
        // Preprocessor directives (BYOND style)
        // These are tokenized to enable macro expansion and suppression
        PreprocessorDefine,      // #define
        PreprocessorUndef,       // #undef
        PreprocessorInclude,     // #include
        PreprocessorIfdef,       // #ifdef
        PreprocessorIfndef,      // #ifndef
        PreprocessorEndif,       // #endif
        PreprocessorElse,        // #else
        PreprocessorElif,        // #elif
        /// <summary>
        /// PreprocessorIf and PreprocessorElse are separate members from the If and Else keywords.
        /// </summary>
        PreprocessorIf,          // #if
        PreprocessorError,       // #error
        PreprocessorPragma,      // #pragma
        
        // Literals
        Identifier, Number, StringLiteral, PathLiteral,

        // Special
        Eof, Error
    }
}
