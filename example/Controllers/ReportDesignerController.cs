using Microsoft.AspNetCore.Mvc;
using Telerik.WebReportDesigner.Services;
using Telerik.WebReportDesigner.Services.Controllers;

namespace Talrenia.TelerikReporting.Example.Controllers;

/// <summary>The designer's REST service over the database definition storage.</summary>
[Route("api/reportdesigner")]
public class ReportDesignerController(IReportDesignerServiceConfiguration configuration) : ReportDesignerControllerBase(configuration);
