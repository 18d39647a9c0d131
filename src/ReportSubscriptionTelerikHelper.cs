using Talrenia.TelerikReporting.Data;
using Talrenia.TelerikReporting.Subscriptions;
using Talrenia.TelerikReporting.Subscriptions.Entities;
using Talrenia.TelerikReporting.Subscriptions.Triggers;
using Talrenia.TelerikReporting.Subscriptions.Triggers.TelerikEntities;

namespace Talrenia.TelerikReporting;

public class ReportSubscriptionTelerikHelper<TKey>(IReportingDbContext<TKey> context)
    where TKey : struct, IEquatable<TKey>
{
    private IReportingDbContext<TKey> db = context;
}
