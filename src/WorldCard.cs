/*
 * Plain display data for one game world card: its name and rate text.
 */
namespace BelleVel.Launcher
{
    public sealed class WorldCard
    {
        public string Name { get; set; }
        public string Rate { get; set; }
    }
}
