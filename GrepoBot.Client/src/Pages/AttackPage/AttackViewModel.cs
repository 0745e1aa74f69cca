/*
 * Empty view model for the attack page, holding no state or commands.
 */
using GrepoBot.Client.Common;

namespace GrepoBot.Client.Pages.AttackPage
{
    public class AttackViewModel : ViewModelBase
    {
        public AttackViewModel()
        {
        }
    }
}
