using System.Threading.Tasks;

namespace OblaRo.ViewModels
{
    public partial class DialogViewModelBase<TResult>
    {
        /// <summary>
        /// Displays the dialog via the <see cref="INavigationService"/>.
        /// </summary>
        /// <returns>A task that completes with the dialog result.</returns>
        public virtual Task<TResult> ShowDialog() => NavigationService.Show(this);
    }
}
