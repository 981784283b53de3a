/*
 * Gives one result of type T per statement node, with a method for each of the 22 statement kinds;
 * a new kind needs a method here and in every visitor.
 */
namespace codelanguage
{
    /// <summary>
    /// Visitor over the statement nodes; each node's Accept calls its Visit method.
    /// </summary>
    public interface IStmtVisitor<T>
    {
        T VisitExpressionStmt(ExpressionStmt stmt);
        T VisitVarStmt(VarStmt stmt);
        T VisitProcStmt(ProcStmt stmt);
        T VisitClassStmt(ClassStmt stmt);
        T VisitBlockStmt(BlockStmt stmt);
        T VisitIfStmt(IfStmt stmt);
        T VisitWhileStmt(WhileStmt stmt);
        T VisitForStmt(ForStmt stmt);
        T VisitForInStmt(ForInStmt stmt);
        T VisitForInKeyValueStmt(ForInKeyValueStmt stmt);
        T VisitReturnStmt(ReturnStmt stmt);
        T VisitBreakStmt(BreakStmt stmt);
        T VisitContinueStmt(ContinueStmt stmt);
        T VisitSpawnStmt(SpawnStmt stmt);
        T VisitDelStmt(DelStmt stmt);
        T VisitSwitchStmt(SwitchStmt stmt);
        T VisitSetStmt(SetStmt stmt);
        T VisitDoWhileStmt(DoWhileStmt stmt);
        /// <summary>
        /// Gotos and labels are separate nodes; SemanticAnalyzer pairs them within each proc.
        /// </summary>
        T VisitGotoStmt(GotoStmt stmt);
        T VisitLabelStmt(LabelStmt stmt);
        T VisitTryStmt(TryStmt stmt);
        T VisitThrowStmt(ThrowStmt stmt);
    }
}
