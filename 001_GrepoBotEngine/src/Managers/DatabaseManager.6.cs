using GrepoBot.Dal;
using GrepoBot.Dal.Leases;
using GrepoBot.Dal.Models;
using GrepoBot.Models;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Contracts;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using Microsoft.EntityFrameworkCore;

namespace GrepoBot.Engine.Managers
{
	public partial class DatabaseManager : IDatabaseManager
	{
		public async Task AddOrUpdateCustomIslandNameAsync(int islandId, string islandName)
		{
			var record = await DbContext.CustomIslandNames
				.FirstOrDefaultAsync(record => record.UserID == Player.UserID && record.IslandID == islandId);

			if (record == null)
			{
				record = new CustomIslandName
				{
					UserID = Player.UserID,
					IslandID = islandId,
					Name = islandName
				};
				await DbContext.CustomIslandNames.AddAsync(record);
			}
			else
			{
				// The record was loaded with tracking, so SaveChangesAsync writes this change
				// without an Update call.
				record.Name = islandName;
			}

			await DbContext.SaveChangesAsync();
		}

		public async Task<string?> GetCustomIslandNameAsync(int islandId)
		{
			var record = await DbContext.CustomIslandNames
				.AsNoTracking()
				.FirstOrDefaultAsync(c => c.UserID == Player.UserID && c.IslandID == islandId);

			// Null means this user stored no name for the island.
			return record?.Name;
		}

		public async Task<Dictionary<int, string>> GetCustomIslandNamesAsync(IEnumerable<int> islandIds)
		{
			var records = await DbContext.CustomIslandNames
				.AsNoTracking()
				.Where(c => c.UserID == Player.UserID && islandIds.Contains(c.IslandID))
				.ToListAsync();

			// Island ids with no stored name are left out, and empty input gives an empty map.
			// ToDictionary throws if one user has two rows for the same island.
			return records.ToDictionary(r => r.IslandID, r => r.Name);
		}

		public async Task ClearTownTemplateAsync(int townId)
		{
			var existing = await DbContext.TownTemplateAssignments
				.FirstOrDefaultAsync(a => a.UserID == Player.UserID && a.TownID == townId);

			// A town with no assignment is a no-op and saves nothing.
			if (existing != null)
			{
				DbContext.TownTemplateAssignments.Remove(existing);
				await DbContext.SaveChangesAsync();
			}
		}
	}
}
