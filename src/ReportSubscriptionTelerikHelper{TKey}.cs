/*
 * Keeps the reporting database context it is constructed with in a private field.
 */
using Talrenia.TelerikReporting.Data;

namespace Talrenia.TelerikReporting;

public class ReportSubscriptionTelerikHelper<TKey>(IReportingDbContext<TKey> context)
    where TKey : struct, IEquatable<TKey>
{
    private IReportingDbContext<TKey> db = context;
}
