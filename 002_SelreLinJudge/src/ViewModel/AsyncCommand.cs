using System;
using System.Threading.Tasks;

namespace SelreLin.Judge.ViewModel
{
    public class AsyncCommand : AsyncCommand<object>
    {
        /// <summary>
        /// Adapts a parameterless action by ignoring the command parameter.
        /// </summary>
        public AsyncCommand(Func<Task> execute)
            : base(_ => execute())
        {
        }
    }
}
