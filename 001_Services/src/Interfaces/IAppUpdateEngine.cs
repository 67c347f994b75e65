/* The program's update engine, as views that show the installed version see it. */
using System;

namespace Services.Interfaces
{
    public interface IAppUpdateEngine
    {
        Version CurrentVersion { get; }
    }
}
