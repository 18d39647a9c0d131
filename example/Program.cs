/*
 * Example host: joins the reporting library to an ASP.NET Core app with its report definitions in
 * PostgreSQL, serves the viewer's REST routes (api/reports) and the designer's (api/reportdesigner),
 * and renders a report without the viewer at /render/{report}?name=value.
 */
using Microsoft.EntityFrameworkCore;
using Talrenia.TelerikReporting;
using Talrenia.TelerikReporting.Data;
using Talrenia.TelerikReporting.DependencyInjection;
using Talrenia.TelerikReporting.Example;
using Telerik.Reporting;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllers().AddNewtonsoftJson();
builder.Services.AddDistributedMemoryCache();
builder.Services.AddDbContext<ReportingDbContext>(options => options.UseNpgsql(builder.Configuration.GetConnectionString("DefaultConnection")));
builder.Services.AddScoped<IReportingDbContext<Guid>>(sp => sp.GetRequiredService<ReportingDbContext>());
builder.Services.Configure<TelerikReportingOptions>(builder.Configuration.GetSection("TelerikReporting"));
builder.Services.AddTelerikReporting<Guid>();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
	scope.ServiceProvider.GetRequiredService<ReportingDbContext>().Database.EnsureCreated();
}

app.MapControllers();

// A repeated name gives a list of values, e.g. ?Region=West&Years=2024&Years=2025.
app.MapGet("/render/{report}", async (string report, HttpRequest request, ITelerikHelper telerikHelper) =>
{
	var parameters = new ParameterCollection();
	parameters.AddRange(request.Query.Select(q => new Parameter { Name = q.Key, Value = q.Value.Count > 1 ? q.Value.ToList() : q.Value.ToString() }));
	return Results.Bytes(await telerikHelper.RenderReport(report, parameters, "PDF", request.HttpContext.RequestAborted));
});

app.Run();

public partial class Program;
