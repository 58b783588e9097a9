/*
 * Lists the report periods: three fixed spans plus a Custom choice.
 */
namespace Calvonix.Desktop.ViewModels;

public enum ReportPeriod { Today, Week, Month, Custom }
