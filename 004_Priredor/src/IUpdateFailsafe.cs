/*
 * Arm schedules a failsafe for a given time, and Disarm cancels it.
 */
using System;

namespace Priredor
{
    public interface IUpdateFailsafe
    {
        void Arm(DateTime at);
        void Disarm();              // idempotent：没在武装就什么也不做
    }
}
