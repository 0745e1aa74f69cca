/*
 * Records a player's account and per-day farmed resource totals through the Entity Framework
 * context. GetCurrentUser finds or creates the user row matching username, server and world
 * number, then stores its ID on Player. AllotFarmedResourcesAsync filters by that ID, so it relies
 * on GetCurrentUser having run first. Each method saves its own changes.
 */
using GrepoBot.Dal;
using GrepoBot.Dal.Models;
using GrepoBot.Lang;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GrepoBot.Engine.Managers
{
    /// <summary>
    /// Provides concrete database access services using the Entity Framework context.
    /// </summary>
    public partial class DatabaseManager : IDatabaseManager
    {
        /// <inheritdoc />
        public async Task GetCurrentUser()
        {
            // Read-only lookup: only the ID is used afterwards, so the entity need not be tracked.
            var userRecord = await DbContext.Users.AsNoTracking()
                .FirstOrDefaultAsync(u =>
                    u.Username == Player.Username &&
                    u.Server == Player.World.Server &&
                    u.WorldNumber == Player.World.Number);
            if (userRecord == null)
            {
                userRecord = new User()
                {
                    ID = Guid.NewGuid(),
                    Username = Player.Username,
                    Server = Player.World.Server,
                    WorldNumber = Player.World.Number
                };
                await DbContext.Users.AddAsync(userRecord);
            }

            // The GUID is generated client-side, so the ID is usable before the save commits the
            // new row.
            Player.UserID = userRecord.ID;
            await DbContext.SaveChangesAsync();
        }

        /// <inheritdoc />
        public async Task AllotFarmedResourcesAsync(long farmedAmount)
        {
            // This query is tracked, so incrementing an existing record is persisted by the save;
            // farming 500 then 300 on one day leaves one row holding 800.
            var history =
                await DbContext.FarmingHistory.FirstOrDefaultAsync(
                    stat => stat.UserID == Player.UserID && stat.Date.Date == DateTime.Today.Date);
            if (history == null)
            {
                history = new FarmingHistoryRecord
                {
                    UserID = Player.UserID, Date = DateTime.Today.Date, FarmedResources = farmedAmount
                };
                await DbContext.FarmingHistory.AddAsync(history);
            }
            else
            {
                history.FarmedResources += farmedAmount;
            }

            await DbContext.SaveChangesAsync();
        }
    }
}
