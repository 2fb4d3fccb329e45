namespace VelveNo.Models.DTO;

/// <summary>A paid user's first-week onboarding episode; only Core's interface names it, no code reads its members.</summary>
public class PaidOnboardingDto { }
