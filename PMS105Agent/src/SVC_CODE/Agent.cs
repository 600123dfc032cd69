/*
 * Declares a parameterless, void-returning delegate type for use inside the agent assembly.
 */
using WebSocketSharp;
using WebSocketSharp.Server;
using FluentScheduler;
using System.IO.Ports;
using System.Timers;
using PMS105CL;
using X509 = System.Security.Cryptography.X509Certificates;
using PMS105CL.Provider;

namespace PMS105Agent.SVC_CODE
{
    internal delegate void A_JOB_FUNC();
}
