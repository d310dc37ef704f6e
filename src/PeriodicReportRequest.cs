namespace Brilelor.Windows.Infrastructure;

public sealed record PeriodicReportRequest(DateTimeOffset? StartDate, DateTimeOffset? EndDate, int? PaperWidth);

public sealed record PeriodicReportPdfRequest(string? Text, int PaperWidth);
