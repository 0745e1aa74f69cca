/*
 * Reads the current player's custom island names without change tracking, either one island at a
 * time or as a batch keyed by island ID.
 */
using GrepoBot.Dal;
using GrepoBot.Dal.Models;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using Microsoft.EntityFrameworkCore;

namespace GrepoBot.Engine.Managers
{
	public partial class DatabaseManager : IDatabaseManager
	{
		public async Task<string?> GetCustomIslandNameAsync(int islandId)
		{
			var record = await DbContext.CustomIslandNames
				.AsNoTracking()
				.FirstOrDefaultAsync(c => c.UserID == Player.UserID && c.IslandID == islandId);

			// Returns null when this player has no name stored for the island.
			return record?.Name;
		}

		public async Task<Dictionary<int, string>> GetCustomIslandNamesAsync(IEnumerable<int> islandIds)
		{
			var records = await DbContext.CustomIslandNames
				.AsNoTracking()
				.Where(c => c.UserID == Player.UserID && islandIds.Contains(c.IslandID))
				.ToListAsync();

			// Islands without a stored name are left out of the result, and ToDictionary throws if
			// two rows share an island ID.
			return records.ToDictionary(r => r.IslandID, r => r.Name);
		}
	}
}
