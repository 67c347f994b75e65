/* The program update states, published to the update page. */
using System;
using Services.AppUpdate;

namespace Services.Interfaces
{
    public interface IAppUpdateService
    {
        void Subscribe(Action<AppUpdateState> onState);
    }
}
