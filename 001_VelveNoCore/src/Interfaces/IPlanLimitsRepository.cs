/*
 * Plan limits storage, adding lookup by string plan id.
 */
using VelveNo.Models.Generated;

namespace VelveNo.Core.Interfaces;

public interface IPlanLimitsRepository : IRepository<PlanLimit>
{
    Task<PlanLimit?> GetByPlanIdAsync(string planId);
}
