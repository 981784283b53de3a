using System.Collections.Generic;

namespace codelanguage
{
    /// <summary>
    /// Abstract base class for all expression nodes in the AST
    /// </summary>
    public abstract class Expr
    {
        /// <summary>
        /// Accepts a visitor for traversing the AST using the Visitor pattern
        /// </summary>
        public abstract TResult Accept<TResult>(IExprVisitor<TResult> visitor);
    }

    /// <summary>
    /// Represents a binary expression: left op right (e.g., 5 + 3, a > b)
    /// </summary>
    public class BinaryExpr : Expr
    {
        public Expr Left { get; set; }
        public Token Operator { get; set; }
        public Expr Right { get; set; }

        public BinaryExpr(Expr left, Token op, Expr right)
        {
            Left = left;
            Operator = op;
            Right = right;
        }

        public override TResult Accept<TResult>(IExprVisitor<TResult> visitor)
        {
            return visitor.VisitBinaryExpr(this);
        }
    }

    /// <summary>
    /// Represents a unary expression: op operand (e.g., -x, !condition)
    /// </summary>
    public class UnaryExpr : Expr
    {
        public Token Operator { get; set; }
        public Expr Right { get; set; }

        public UnaryExpr(Token op, Expr right)
        {
            Operator = op;
            Right = right;
        }

        public override TResult Accept<TResult>(IExprVisitor<TResult> visitor)
        {
            return visitor.VisitUnaryExpr(this);
        }
    }

    /// <summary>
    /// Represents a literal value (number, string, boolean)
    /// </summary>
    public class LiteralExpr : Expr
    {
        /// <summary>
        /// Value can be: bool, double, or string
        /// </summary>
        public object Value { get; set; }

        public LiteralExpr(object value)
        {
            Value = value;
        }

        public override TResult Accept<TResult>(IExprVisitor<TResult> visitor)
        {
            return visitor.VisitLiteralExpr(this);
        }
    }

    /// <summary>
    /// Represents a variable name
    /// </summary>
    public class VariableExpr : Expr
    {
        public string Name { get; set; }

        public VariableExpr(string name)
        {
            Name = name;
        }

        public override TResult Accept<TResult>(IExprVisitor<TResult> visitor)
        {
            return visitor.VisitVariableExpr(this);
        }
    }

    /// <summary>
    /// Represents a function call: funcName(arg1, arg2, ...)
    /// </summary>
    public class CallExpr : Expr
    {
        public string Callee { get; set; }
        public List<Expr> Arguments { get; set; }

        public CallExpr(string callee, List<Expr> arguments)
        {
            Callee = callee;
            Arguments = arguments;
        }

        public override TResult Accept<TResult>(IExprVisitor<TResult> visitor)
        {
            return visitor.VisitCallExpr(this);
        }
    }

    /// <summary>
    /// Represents a path expression (used in import/include directives)
    /// </summary>
    public class PathExpr : Expr
    {
        public string Path { get; set; }

        public PathExpr(string path)
        {
            Path = path;
        }

        public override TResult Accept<TResult>(IExprVisitor<TResult> visitor)
        {
            return visitor.VisitPathExpr(this);
        }
    }

    /// <summary>
    /// Represents an assignment expression: target = value
    /// Supports simple variables and indexed/member access targets
    /// </summary>
    public class AssignExpr : Expr
    {
        public Expr Target { get; set; }
        public Expr Value { get; set; }

        public AssignExpr(Expr target, Expr value)
        {
            Target = target;
            Value = value;
        }

        public override TResult Accept<TResult>(IExprVisitor<TResult> visitor)
        {
            return visitor.VisitAssignExpr(this);
        }
    }

    /// <summary>
    /// Represents a compound assignment expression: target op= value
    /// Examples: x += 5, arr[i] -= 3, obj.field &amp;= true
    /// </summary>
    public class CompoundAssignExpr : Expr
    {
        public Expr Target { get; set; }
        public Token Operator { get; set; }
        public Expr Value { get; set; }

        public CompoundAssignExpr(Expr target, Token op, Expr value)
        {
            Target = target;
            Operator = op;
            Value = value;
        }

        public override TResult Accept<TResult>(IExprVisitor<TResult> visitor)
        {
            return visitor.VisitCompoundAssignExpr(this);
        }
    }

    /// <summary>
    /// Represents postfix increment/decrement expression: target++ or target--
    /// </summary>
    public class PostfixExpr : Expr
    {
        public Expr Target { get; set; }
        public Token Operator { get; set; }

        public PostfixExpr(Expr target, Token op)
        {
            Target = target;
            Operator = op;
        }

        public override TResult Accept<TResult>(IExprVisitor<TResult> visitor)
        {
            return visitor.VisitPostfixExpr(this);
        }
    }

    /// <summary>
    /// Represents prefix increment/decrement expression: ++target or --target
    /// </summary>
    public class PrefixExpr : Expr
    {
        public Expr Target { get; set; }
        public Token Operator { get; set; }

        public PrefixExpr(Expr target, Token op)
        {
            Target = target;
            Operator = op;
        }

        public override TResult Accept<TResult>(IExprVisitor<TResult> visitor)
        {
            return visitor.VisitPrefixExpr(this);
        }
    }

    /// <summary>
    /// Represents member access expression: object.member
    /// </summary>
    public class MemberAccessExpr : Expr
    {
        public Expr Object { get; set; }
        public string MemberName { get; set; }

        public MemberAccessExpr(Expr obj, string memberName)
        {
            Object = obj;
            MemberName = memberName;
        }

        public override TResult Accept<TResult>(IExprVisitor<TResult> visitor)
        {
            return visitor.VisitMemberAccessExpr(this);
        }
    }

    /// <summary>
    /// Represents an instance method call expression: object.method(args)
    /// </summary>
    public class MethodCallExpr : Expr
    {
        public Expr Object { get; set; }
        public string MethodName { get; set; }
        public List<Expr> Arguments { get; set; }
        /// <summary>object?.method(args): no call, and null, when the object is null.</summary>
        public bool NullConditional { get; set; }

        public MethodCallExpr(Expr obj, string methodName, List<Expr> arguments)
        {
            Object = obj;
            MethodName = methodName;
            Arguments = arguments;
        }

        public override TResult Accept<TResult>(IExprVisitor<TResult> visitor)
        {
            return visitor.VisitMethodCallExpr(this);
        }
    }

    /// <summary>
    /// Represents index access expression: target[index]
    /// </summary>
    public class IndexExpr : Expr
    {
        public Expr Target { get; set; }
        public Expr Index { get; set; }

        public IndexExpr(Expr target, Expr index)
        {
            Target = target;
            Index = index;
        }

        public override TResult Accept<TResult>(IExprVisitor<TResult> visitor)
        {
            return visitor.VisitIndexExpr(this);
        }
    }

    /// <summary>
    /// Represents new expression: new Type(args...)
    /// </summary>
    public class NewExpr : Expr
    {
        public string TypePath { get; set; }
        public List<Expr> Arguments { get; set; }
        public Token Token { get; set; }

        public NewExpr(string typePath, List<Expr> arguments, Token token = null)
        {
            TypePath = typePath;
            Arguments = arguments;
            Token = token;
        }

        public override TResult Accept<TResult>(IExprVisitor<TResult> visitor)
        {
            return visitor.VisitNewExpr(this);
        }
    }

    /// <summary>
    /// Represents an ad-hoc input request bound to a typed expression:
    /// expr as Type or expr as Type{...}
    /// </summary>
    public class AsExpr : Expr
    {
        public Expr Operand { get; set; }
        public string TypePath { get; set; }
        public Expr InputChoices { get; set; } // optional expression: static choices or function returning array
        public Token Token { get; set; }

        public AsExpr(Expr operand, string typePath, Token token = null)
        {
            Operand = operand;
            TypePath = typePath;
            Token = token;
        }

        public override TResult Accept<TResult>(IExprVisitor<TResult> visitor)
        {
            return visitor.VisitAsExpr(this);
        }
    }

    /// <summary>
    /// Represents a string expression supporting inline interpolation: e.g. "Hello {name}!"
    /// </summary>
    public class InterpolatedStringExpr : Expr
    {
        public List<Expr> Parts { get; set; } // Mix of LiteralExpr and evaluated Exprs

        public InterpolatedStringExpr(List<Expr> parts)
        {
            Parts = parts;
        }

        public override TResult Accept<TResult>(IExprVisitor<TResult> visitor)
        {
            return visitor.VisitInterpolatedStringExpr(this);
        }
    }

    /// <summary>
    /// Represents the conditional (ternary) operator: condition ? thenExpr : elseExpr
    /// </summary>
    public class TernaryExpr : Expr
    {
        public Expr Condition { get; set; }
        public Expr ThenBranch { get; set; }
        public Expr ElseBranch { get; set; }

        public TernaryExpr(Expr condition, Expr thenBranch, Expr elseBranch)
        {
            Condition = condition;
            ThenBranch = thenBranch;
            ElseBranch = elseBranch;
        }

        public override TResult Accept<TResult>(IExprVisitor<TResult> visitor)
        {
            return visitor.VisitTernaryExpr(this);
        }
    }

    public class CoalesceExpr : Expr
    {
        public Expr Left { get; set; }
        public Expr Right { get; set; }

        public CoalesceExpr(Expr left, Expr right)
        {
            Left = left;
            Right = right;
        }

        public override TResult Accept<TResult>(IExprVisitor<TResult> visitor)
        {
            return visitor.VisitCoalesceExpr(this);
        }
    }

    /// <summary>
    /// Represents the this keyword inside an object/class instance method.
    /// </summary>
    public class ThisExpr : Expr
    {
        public override TResult Accept<TResult>(IExprVisitor<TResult> visitor)
        {
            return visitor.VisitThisExpr(this);
        }
    }

    /// <summary>
    /// Represents explicit scope access: &lt;Type&gt;, &lt;Outer::Inner&gt;, or &lt;Type&gt;.Member.
    /// </summary>
    public class ScopeAccessExpr : Expr
    {
        public string TypePath { get; }
        public string MemberName { get; }

        public ScopeAccessExpr(string typePath, string memberName)
        {
            TypePath = typePath;
            MemberName = memberName;
        }

        public override TResult Accept<TResult>(IExprVisitor<TResult> visitor)
        {
            return visitor.VisitScopeAccessExpr(this);
        }
    }

    public class NullConditionalMemberExpr : Expr
    {
        public Expr Object { get; }
        public string MemberName { get; }
        public bool IsLax { get; }

        public NullConditionalMemberExpr(Expr obj, string memberName, bool isLax = false)
        {
            Object = obj;
            MemberName = memberName;
            IsLax = isLax;
        }

        public override TResult Accept<TResult>(IExprVisitor<TResult> visitor)
        {
            return visitor.VisitNullConditionalMemberExpr(this);
        }
    }

    public class NullConditionalIndexExpr : Expr
    {
        public Expr Object { get; }
        public Expr Index { get; }

        public NullConditionalIndexExpr(Expr obj, Expr index)
        {
            Object = obj;
            Index = index;
        }

        public override TResult Accept<TResult>(IExprVisitor<TResult> visitor)
        {
            return visitor.VisitNullConditionalIndexExpr(this);
        }
    }

    /// <summary>
    /// Represents a lambda expression with parameters and either a block body or single expression body.
    /// </summary>
    public class LambdaExpr : Expr
    {
        public List<Token> Parameters { get; }
        public List<Stmt> Body { get; }
        public bool IsExpressionBody { get; }
        public Expr ExpressionBody { get; }
        public Token Token { get; }

        // Block-bodied lambda
        public LambdaExpr(List<Token> parameters, List<Stmt> body, Token token)
        {
            Parameters = parameters;
            Body = body;
            IsExpressionBody = false;
            ExpressionBody = null;
            Token = token;
        }

        // Expression-bodied lambda
        public LambdaExpr(List<Token> parameters, Expr expressionBody, Token token)
        {
            Parameters = parameters;
            Body = new List<Stmt>();
            IsExpressionBody = true;
            ExpressionBody = expressionBody;
            Token = token;
        }

        public override TResult Accept<TResult>(IExprVisitor<TResult> visitor)
        {
            return visitor.VisitLambdaExpr(this);
        }
    }
}
