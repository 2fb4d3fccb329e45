using System;
using System.Collections.Generic;

namespace VelveNo.Models.DTO.Admin;

/// <summary>The launch-review numbers - downloads, sign-ins, accounts, usage and paid subscriptions.</summary>
public sealed record AdminLaunchNumbers(
    DateTime GeneratedAtUtc,
    AdminCountWindow Downloads,
    int AutomatedDownloadsLast30Days,
    AdminCountWindow InstallsSignedIn,
    AdminCountWindow Accounts,
    AdminCountWindow MatchesRecorded,
    AdminCountWindow AnalysesCompleted,
    AdminCountWindow PayingNow,
    IReadOnlyList<AdminPlanCount> PayingByPlan,
    int Cancelling,
    int PastDue,
    int PaidWithoutStripe,
    int Complimentary,
    AdminMonthlyRevenue MonthlyRevenue = null,
    AdminCountWindow CancellationsRequested = null,
    AdminCountWindow SubscriptionsEnded = null,
    AdminLaunchExclusions Excluded = null);

/// <summary>The email domains and fragments left out of the launch numbers, with what they matched.</summary>
public sealed record AdminLaunchExclusions(
    IReadOnlyList<string> EmailDomains,
    IReadOnlyList<string> EmailContains,
    int Addresses,
    int Accounts,
    int DownloadsLast30Days);
