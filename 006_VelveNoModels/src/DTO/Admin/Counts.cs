namespace VelveNo.Models.DTO.Admin;

/// <summary>Account count over three recency windows plus the all-time total.</summary>
public sealed record AdminCountWindow(int Last24Hours, int Last7Days, int Last30Days, int Total);

/// <summary>Accounts on a plan tier.</summary>
public sealed record AdminPlanCount(string PlanId, int Accounts);

/// <summary>Revenue of subscriptions in one currency.</summary>
public sealed record AdminMonthlyRevenue(decimal Amount, string Currency, int Subscriptions);
