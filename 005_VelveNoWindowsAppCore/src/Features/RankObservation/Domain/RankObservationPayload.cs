/*
 * Serialized body of a rank observation outbox entry.
 */
namespace VelveNo.WindowsApp.Core.Features.RankObservation.Domain;





public sealed record RankObservationPayload(
string Game,
int Sr,
double Confidence,
DateTime ObservedAtUtc);
