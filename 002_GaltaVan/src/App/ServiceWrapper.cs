/*
 * Holds a Windows service controller with two flags: one set at construction, one left false.
 */
using System.ServiceProcess;

namespace App
{
    internal class ServiceWrapper
    {
        internal ServiceController Service;
        internal bool KeepRunning;
        internal bool IsActive;

        internal ServiceWrapper(ServiceController service, bool keepRunning)
        {
            this.Service = service;
            this.KeepRunning = keepRunning;
        }
    }
}
