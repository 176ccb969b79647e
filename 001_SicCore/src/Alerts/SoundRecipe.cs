/*
 * One recipe of the sound library: its id, its name, the peak it is scaled to and the wave, a
 * function of time in seconds.
 */
namespace Sic.Core.Alerts;

public sealed record SoundRecipe(string Id, string Name, double Peak, Func<double, double> Wave);
