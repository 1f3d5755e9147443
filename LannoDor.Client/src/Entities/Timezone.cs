/*
 * A time zone row keyed by Id. The offset is a double, in hours, so 5.5 fits.
 */
using SQLite;

namespace LannoDor.Client.Entities
{
    public class Timezone
    {
        [PrimaryKey]
        public Guid Id { get; set; }

        public string DisplayName { get; set; }

        public double BaseUtcOffsetHours { get; set; }

        public bool SupportsDaylightSavingTime { get; set; }
    }
}
