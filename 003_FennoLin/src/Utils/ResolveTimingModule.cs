/*
 * Measures how long each Autofac component takes to build while startup timing is active.
 * Preparing pushes a frame with a running stopwatch onto a per-thread stack. Activating pops the
 * matching frame, adds its total to the parent frame's child time and reports both totals to
 * StartupTiming.Created. Because resolves nest, the stack mirrors the chain of components being
 * built on that thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Autofac;
using Autofac.Core;
using Services.Startup;

namespace FennoLin.Utils
{
    /// <summary>
    /// Times each component's construction while startup timing is active, separating its own time from the time spent
    /// constructing the dependencies resolved beneath it.
    /// </summary>
    public class ResolveTimingModule : Autofac.Module
    {
        /// <summary>
        /// Each thread has its own stack, so resolves running on other threads never mix frames. It
        /// is created lazily in Preparing.
        /// </summary>
        [ThreadStatic]
        static Stack<Frame> _stack;

        protected override void AttachToComponentRegistration(IComponentRegistry componentRegistry, IComponentRegistration registration)
        {
            registration.Preparing += (s, e) =>
            {
                if (!StartupTiming.Active) return;
                try { (_stack ?? (_stack = new Stack<Frame>())).Push(new Frame { Reg = e.Component, Sw = Stopwatch.StartNew() }); }
                catch (Exception) { }
            };

            registration.Activating += (s, e) =>
            {
                if (!StartupTiming.Active || _stack == null || _stack.Count == 0) return;
                try
                {
                    // Frames whose registration never reached Activating are dropped until the matching one is on top.
                    while (_stack.Count > 0 && !ReferenceEquals(_stack.Peek().Reg, e.Component))
                        _stack.Pop();

                    if (_stack.Count == 0) return;

                    // Frames left over from timing that was switched on mid-resolve are discarded
                    // by the loop above.
                    var frame = _stack.Pop();
                    var total = frame.Sw.Elapsed.TotalMilliseconds;
                    if (_stack.Count > 0) _stack.Peek().ChildMs += total;   // the parent's time includes this child

                    // Example: a parent at 50 ms whose children took 30 ms reports a total of 50
                    // and an own time of 20. Max keeps the own time from going below zero.
                    StartupTiming.Created(
                        (e.Instance?.GetType().FullName) ?? e.Component.Activator.LimitType.FullName,
                        total,
                        Math.Max(0, total - frame.ChildMs));                // own time, excluding the constructors activated beneath it
                }
                catch (Exception) { }
            };
        }

        /// <summary>
        /// ChildMs sums the totals of the frames activated directly beneath this one.
        /// </summary>
        sealed class Frame { public IComponentRegistration Reg; public Stopwatch Sw; public double ChildMs; }
    }
}
