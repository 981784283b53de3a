/*
 * Lets a caller compute one result of type T per expression node, with one method for each of the
 * 23 expression kinds, so a new kind needs a method here and in every visitor.
 */
namespace codelanguage
{
    /// <summary>
    /// Visitor over the expression nodes; each node's Accept calls its Visit method.
    /// </summary>
    public interface IExprVisitor<T>
    {
        T VisitBinaryExpr(BinaryExpr expr);
        T VisitUnaryExpr(UnaryExpr expr);
        T VisitLiteralExpr(LiteralExpr expr);
        T VisitVariableExpr(VariableExpr expr);
        T VisitCallExpr(CallExpr expr);
        T VisitPathExpr(PathExpr expr);
        T VisitAssignExpr(AssignExpr expr);
        T VisitCompoundAssignExpr(CompoundAssignExpr expr);
        T VisitPostfixExpr(PostfixExpr expr);
        T VisitPrefixExpr(PrefixExpr expr);
        T VisitMemberAccessExpr(MemberAccessExpr expr);
        T VisitMethodCallExpr(MethodCallExpr expr);
        T VisitIndexExpr(IndexExpr expr);
        T VisitNewExpr(NewExpr expr);
        T VisitAsExpr(AsExpr expr);
        T VisitInterpolatedStringExpr(InterpolatedStringExpr expr);
        T VisitTernaryExpr(TernaryExpr expr);
        T VisitCoalesceExpr(CoalesceExpr expr);
        T VisitThisExpr(ThisExpr expr);
        T VisitScopeAccessExpr(ScopeAccessExpr expr);
        /// <summary>
        /// The null-conditional forms are separate nodes, so visitors handle them apart from
        /// MemberAccessExpr and IndexExpr.
        /// </summary>
        T VisitNullConditionalMemberExpr(NullConditionalMemberExpr expr);
        T VisitNullConditionalIndexExpr(NullConditionalIndexExpr expr);
        T VisitLambdaExpr(LambdaExpr expr);
    }
}
