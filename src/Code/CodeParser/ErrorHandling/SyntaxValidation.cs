using System.Collections.Generic;
using System.Linq;
namespace codelanguage
{
    /// <summary>
    /// Validates DM token streams for common syntax errors without instantiating the parser.
    /// Checks unmatched grouping tokens and collects error tokens in the stream.
    /// </summary>

public static class SyntaxValidation
    {
        /// <summary>
        /// Validates a token stream for basic syntax errors: unmatched grouping tokens and error tokens.
        /// </summary>
        /// <param name="tokens">The token list to validate.</param>
        /// <returns>List of errors found; empty if the token stream is well-formed.</returns>
        public static List<ParseError> ValidateTokens(IReadOnlyList<Token> tokens)
        {
            var errors = tokens.Where(t => t.Type == TokenType.Error)
                               .Select(t => new ParseError(t.Value, t.Line, t.Column, t.File)).ToList();

            var stack = new Stack<Token>();
            foreach (var token in tokens)
            {
                if (token.IsIndentation) continue;

                if (token.Type == TokenType.LeftBrace ||
                    token.Type == TokenType.LeftParen ||
                    token.Type == TokenType.LeftBracket ||
                    token.Type == TokenType.QuestionLeftBracket)
                {
                    stack.Push(token);
                }
                else if (token.Type == TokenType.RightBrace ||
                         token.Type == TokenType.RightParen ||
                         token.Type == TokenType.RightBracket)
                {
                    var expected = token.Type == TokenType.RightBrace ? TokenType.LeftBrace
                        : token.Type == TokenType.RightParen ? TokenType.LeftParen
                        : TokenType.LeftBracket;

                    if (stack.Count == 0)
                    {
                        errors.Add(new ParseError($"Unexpected closing delimiter '{token.Value}'.", token.Line, token.Column, null));
                    }
                    else
                    {
                        var opening = stack.Pop();
                        if (opening.Type != expected &&
                            !(expected == TokenType.LeftBracket && opening.Type == TokenType.QuestionLeftBracket))
                        {
                            errors.Add(new ParseError($"Closing delimiter '{token.Value}' does not match '{opening.Value}'.", token.Line, token.Column, null));
                        }
                    }
                }
            }

            foreach (var unclosed in stack)
            {
                errors.Add(new ParseError($"Unclosed delimiter '{unclosed.Value}'.", unclosed.Line, unclosed.Column, null));
            }

            return errors;
        }
    }
}
