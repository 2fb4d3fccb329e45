using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using VelveNo.Models.Generated;
using VelveNo.Models.Mapping;

namespace VelveNo.Core.Features.Coaching.Compute;

/// <summary>Which stored match results the statistics count.</summary>
public static class StatisticsMatchResults
{
    /// <summary>
    /// The query form of <see cref="MatchEndReasons.IsComplete"/> on the match's analysis summary:
    /// a match with no summary, or no recorded end reason, counts as complete.
    /// </summary>
    public static Expression<Func<Match, bool>> CountsAsCompleteQuery { get; } =
        m => m.MatchAnalysisSummary == null ||
             m.MatchAnalysisSummary.MatchEndReason == null ||
             m.MatchAnalysisSummary.MatchEndReason == MatchEndReasons.ScoreLimit ||
             m.MatchAnalysisSummary.MatchEndReason == MatchEndReasons.TimeLimit;
}

/// <summary>
/// Lets one predicate expression be used inside another (<c>Inner.Compose(m)</c>). Run in memory,
/// the call evaluates the inner predicate; <see cref="Expand{T}"/> inlines every such call, so a
/// query provider (EF) receives a plain expression tree it can translate.
/// </summary>
public static class ExpressionComposition
{
    private static readonly ConditionalWeakTable<LambdaExpression, Delegate> Compiled = new();

    public static TResult Compose<T, TResult>(this Expression<Func<T, TResult>> expression, T argument)
    {
        ArgumentNullException.ThrowIfNull(expression);
        var compiled = (Func<T, TResult>)Compiled.GetValue(expression, e => e.Compile());
        return compiled(argument);
    }

    /// <summary>The expression with each <c>Compose</c> call replaced by the composed body.</summary>
    public static Expression<TDelegate> Expand<TDelegate>(this Expression<TDelegate> expression) =>
        (Expression<TDelegate>)new ComposeInliner().Visit(expression);

    private sealed class ComposeInliner : ExpressionVisitor
    {
        protected override Expression VisitMethodCall(MethodCallExpression node)
        {
            if (node.Method.DeclaringType == typeof(ExpressionComposition) && node.Method.Name == nameof(Compose)
                && Evaluate(node.Arguments[0]) is LambdaExpression inner)
            {
                var argument = Visit(node.Arguments[1]);
                return Visit(new ParameterReplacer(inner.Parameters[0], argument).Visit(inner.Body));
            }

            return base.VisitMethodCall(node);
        }

        private static object? Evaluate(Expression expression) =>
            expression is ConstantExpression constant
                ? constant.Value
                : Expression.Lambda<Func<object?>>(Expression.Convert(expression, typeof(object))).Compile()();
    }

    private sealed class ParameterReplacer(ParameterExpression parameter, Expression replacement) : ExpressionVisitor
    {
        protected override Expression VisitParameter(ParameterExpression node) =>
            node == parameter ? replacement : base.VisitParameter(node);
    }
}
