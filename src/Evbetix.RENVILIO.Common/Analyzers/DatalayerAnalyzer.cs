/*
 * Flags, as a compile-time error, any plain assignment of a non-literal expression to the Where
 * member of the data layer's FragmentRequestBase, and points users to parameters instead.
 * Initialize registers one callback for simple assignments, which resolves the assigned member
 * through the semantic model and reports at the whole assignment.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Diagnostics;
using System.Collections.Immutable;

namespace Evbetix.RENVILIO.Common.Analyzers
{
    [DiagnosticAnalyzer(LanguageNames.CSharp)]
    public class DatalayerAnalyzer : DiagnosticAnalyzer
    {
        private static DiagnosticDescriptor ASQL001 =
            new DiagnosticDescriptor(
                "ASQL001",
                title: "Potential ASQL Injection",
                messageFormat: "Potential ASQL injection detected: '{0}'. Consider using request.AsqlParameters.Add() to safely add argument values.",
                category: "Security",
                defaultSeverity: DiagnosticSeverity.Error,
                isEnabledByDefault: true,
                description: "Detects potential ASQL injection vulnerabilities."
            );

        public override ImmutableArray<DiagnosticDescriptor> SupportedDiagnostics
            => ImmutableArray.Create(ASQL001);

        public override void Initialize(AnalysisContext context)
        {
            // Generated code is neither analyzed nor reported on.
            context.ConfigureGeneratedCodeAnalysis(GeneratedCodeAnalysisFlags.None);
            context.EnableConcurrentExecution();
            // Compound forms such as += are a different syntax kind and never reach the callback.
            context.RegisterSyntaxNodeAction(AnalyzeAssignmentExpression, SyntaxKind.SimpleAssignmentExpression);
        }

        private void AnalyzeAssignmentExpression(SyntaxNodeAnalysisContext context)
        {
            AssignmentExpressionSyntax assignment = (AssignmentExpressionSyntax)context.Node;

            if (assignment.Left is MemberAccessExpressionSyntax memberAccess)
            {
                // A member that does not resolve yields null here, which matches no name and is
                // skipped.
                string symbol = context.SemanticModel.GetSymbolInfo(memberAccess).Symbol?.OriginalDefinition.ToString();

                // Because of the exact-type check, `r.Where = "a = 1"` passes, while `r.Where = "a
                // = " + x` (a binary expression) or a named constant is reported.
                if (symbol == "update4u.SPS.DataLayer.FragmentRequestBase.Where" && assignment.Right.GetType() != typeof(LiteralExpressionSyntax))
                {
                    var assignedMember = assignment.Left.ToString();

                    var diag = Diagnostic.Create(ASQL001, assignment.GetLocation(), assignedMember);

                    context.ReportDiagnostic(diag);
                }
            }
        }

    }
}
