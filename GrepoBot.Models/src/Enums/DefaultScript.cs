namespace GrepoBot.Models.Enums;

public enum DefaultScript
{
    LoginScript,
    IsUserLoggedIn,
    AreCredentialsInvalid,
    IsLoginPageLoaded,
    GetPlayerTownsData,
    GetAllTownsResources,
    GetInitialWorldData,
    GetBuildingOrders,
    RefreshMapFarmTowns,
    AddJQuery
}
