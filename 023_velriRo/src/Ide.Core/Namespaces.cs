// Namespaces that 023's files import and use nothing of.

// TestCoverageInfoBuilder.cs: its base, SimpleCoverageInfoBuilder, is in the namespace above this one
namespace JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.CoverageInfoBuilders.Normal { }

// BuildStarter.cs
namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.SolutionContextProviders { }

// SolutionCoverageMissingCoverageInfoTracker.cs (a namespace of the unit test framework)
namespace JetBrains.ReSharper.UnitTestFramework.Extensions { }

// PsiChange.cs, PsiBasedAffectedTestsDetector.cs
namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.ContinuousTesting.PsiBasedAffectedTestsDetection.AstProcessing { }

// PsiBasedAffectedTestsDetector.cs (the coverage engine's data model of tests)
namespace JetBrains.velriRo.DataAccess.UnifiedTestDataModel { }
