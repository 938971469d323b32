/*
 * Keeps a queue of discovered machines and a background loop that takes them off the queue and
 * probes each one on its own task. The techniques (ping, DNS, UDP, TCP, then data from the Nebula
 * service) run one after another against the same machine object. Software detection follows when
 * the machine turned out to be online. Two tokens control cancellation: the external token ends
 * the loop for good, while an internal source is cancelled and replaced to abort only the probes
 * in flight. Pause and resume gate new dequeues, and the running-task list, guarded by one lock,
 * lets callers wait for or count active probes.
 */
using Common.Logging;
using DrameRex.Domain;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace DrameRex.Business.Probing
{
    /// <summary>
    /// Queues discovered machines and runs the probing techniques against them
    /// </summary>
    public class ProbingTechniqueManager : IProbingTechniqueManager, IDetectSoftware
    {
        private static ILog Logger = LogManager.GetLogger(nameof(ProbingTechniqueManager));

        /// <summary>
        /// The external token stops the processing loop permanently and, through the registration
        /// in the constructor, also cancels the probes in flight.
        /// </summary>
        protected readonly CancellationToken cancelToken;
        /// <summary>
        /// Not readonly because ClearProbes swaps in a fresh queue with Interlocked.Exchange
        /// instead of draining the old one.
        /// </summary>
        ConcurrentQueue<ITargetMachine> machineQueue = new ConcurrentQueue<ITargetMachine>();

        readonly List<IActiveProbingTechnique> probes = new List<IActiveProbingTechnique>();
        readonly IEnumerable<int> deployPorts;
        readonly INebulaCommunication nebulaCommunication;
        Task processingQueue;
        Action<ITargetMachine> machineFound;
        /// <summary>
        /// Holds every probing task that has been started and not yet finished. It is read and
        /// changed only under runningProbesSync, and IsProbing depends on it.
        /// </summary>
        List<Task> runningProbes = new List<Task>();
        object runningProbesSync = new object();
        /// <summary>
        /// Read by the loop inside the lock but written by PauseProbing and ResumeProbing without
        /// it. It only blocks new dequeues; it never stops a probe already running.
        /// </summary>
        bool isPaused = false;

        public ProbingTechniqueManager(IEnumerable<int> deployPorts, INebulaCommunication nebulaCommunication, CancellationToken cancelToken)
        {
            this.cancelToken = cancelToken;
            this.internalCancelSource = new CancellationTokenSource();
            this.cancelToken.Register(CancelInternal);
            this.deployPorts = deployPorts;
            this.nebulaCommunication = nebulaCommunication;
            this.DoDetectEndPointSoftware = true;

            // The order matters because each technique sees the changes earlier ones made, such as
            // KnownToBeOnline or addresses added from a host-name reply.
            probes.Add(new PingBasedProbingTechnique());
            probes.Add(new DnsProbingTechnique());
            probes.Add(new UdpProbingTechnique());
            probes.Add(new TcpMachineProbingTechnique());

            nebulaDataProbe = new NebulaDataProbe(nebulaCommunication, cancelToken);
            probes.Add(nebulaDataProbe);

            DetectionManager = new DetectSoftwareProbe();
        }

        /// <summary>
        /// Replaced with a new source each time it is cancelled. Each probing task captures the
        /// token at dequeue time, so a cancel reaches only the probes started before it.
        /// </summary>
        CancellationTokenSource internalCancelSource;
        private DetectSoftwareProbe DetectionManager { get; set; }

        readonly NebulaDataProbe nebulaDataProbe;

        /// <summary>
        /// Method to cancel the ongoing probe
        /// </summary>
        private void CancelInternal()
        {
            Logger.Info("Begin canceling probe");

            bool WasRunning = false;

            if (!this.isPaused)
            {
                PauseProbing();
                WasRunning = true;
            }

            // The cancel must come before the replacement; otherwise running probes would keep the
            // old token uncancelled and new probes would get an already-cancelled one.
            internalCancelSource.Cancel();
            internalCancelSource = new CancellationTokenSource();

            if (WasRunning)
            {
                ResumeProbing();
            }
            else
            {
                Logger.Info("Closing tasks and clearing queue");
                try
                {
                    Task[] allProbes = null;
                    lock (runningProbesSync)
                    {
                        allProbes = runningProbes.ToArray();
                    }
                    if (allProbes.Any())
                    {
                        // WaitAll throws an AggregateException when any task was cancelled or
                        // faulted, which is expected here and swallowed by the empty catch.
                        Task.WaitAll(allProbes);
                    }
                }
                catch { }
            }
            Logger.Info("Probe cancel complete");
        }

        /// <summary>
        /// Method to determine if probing is complete
        /// </summary>
        public bool IsProbing
        {
            // True while machines are still queued or any probe task is running. Because of this,
            // callers can poll it to learn when a batch is finished.
            get
            {
                lock (runningProbesSync)
                {
                    return !machineQueue.IsEmpty || runningProbes.Any();
                }
            }
        }

        /// <summary>
        /// Starts the dispatch loop at most once per instance, and later calls return at once. The
        /// loop waits in 300 ms steps while the queue is empty, the manager is paused, or more than
        /// 15 tasks are running. With exactly 15 running it still starts another, so at most 16
        /// probe tasks run at the same time.
        /// </summary>
        private void StartProcessingQueue()
        {
            if (processingQueue != null)
            {
                return;
            }

            processingQueue = Task.Run(() =>
                                {
                                    while (!cancelToken.IsCancellationRequested)
                                    {
                                        bool wait;
                                        lock (runningProbesSync)
                                        {
                                            wait = machineQueue.IsEmpty || runningProbes.Count > 15 || isPaused == true;
                                        }
                                        if (wait)
                                        {
                                            try
                                            {
                                                // Returns early when the external token is
                                                // cancelled, so shutdown is not held up by the 300
                                                // ms wait.
                                                cancelToken.WaitHandle.WaitOne(300);
                                            }
                                            catch (Exception) { }

                                            continue;
                                        }

                                        ITargetMachine machineToProbe = null;
                                        // The dequeue can still fail if ClearProbes swapped the
                                        // queue after the check; the loop then simply goes around
                                        // again.
                                        if (machineQueue.TryDequeue(out machineToProbe))
                                        {
                                            machineToProbe.IsProbing = true;

                                            // Captured once per machine so that later
                                            // cancel-and-replace cycles do not affect this probe.
                                            var ct = internalCancelSource.Token;

                                            var probingTask = Task.Run(async () =>
                                            {
                                                try
                                                {
                                                    // Each technique's result is ignored, because
                                                    // techniques report through the shared machine
                                                    // object. A technique that throws is logged, and the
                                                    // next one still runs.
                                                    for (int i = 0; i < this.probes.Count; i++)
                                                    {
                                                        if (ct.IsCancellationRequested)
                                                        {
                                                            return;
                                                        }

                                                        var probeTechnique = this.probes[i];
                                                        Logger.Info($"Running probe: \"{this.probes[i]}\" on {machineToProbe}");
                                                        try
                                                        {
                                                            await probeTechnique.Probe(machineToProbe, ct);
                                                        }
                                                        catch (Exception e)
                                                        {
                                                            Logger.Error($"Error running probe {probeTechnique.GetType()}", e);
                                                        }
                                                    }

                                                    if (DoDetectEndPointSoftware)
                                                    {
                                                        // A null KnownToBeOnline counts as offline here, so
                                                        // detection runs only after some technique has set
                                                        // it to true.
                                                        if (machineToProbe.KnownToBeOnline.GetValueOrDefault() && !ct.IsCancellationRequested)
                                                        {
                                                            await DetectionManager.Probe(machineToProbe, ct);
                                                        }
                                                    }
                                                }
                                                catch (OperationCanceledException oce)
                                                {
                                                    Logger.Info("Probing cancelled", oce);
                                                }
                                                catch (Exception e)
                                                {
                                                    Logger.Error($"Error probing machine{e}");
                                                }
                                                finally
                                                {
                                                    machineToProbe.IsProbing = false;
                                                    // Turns a still-null KnownToBeOnline into false, so
                                                    // a machine that has been probed always ends with a
                                                    // definite value.
                                                    machineToProbe.KnownToBeOnline = machineToProbe.KnownToBeOnline.GetValueOrDefault();
                                                }
                                            }, ct);

                                            // The task is added before ContinueWith is attached,
                                            // so even a task that is already finished is removed
                                            // by its continuation rather than staying listed
                                            // forever.
                                            lock (runningProbesSync)
                                            {
                                                runningProbes.Add(probingTask);
                                            }

                                            probingTask.ContinueWith((ant) =>
                                            {
                                                lock (runningProbesSync)
                                                {
                                                    runningProbes.Remove(ant);
                                                }
                                            });
                                        }
                                    }
                                }, cancelToken);
        }

        /// <summary>
        /// The returned task finishes once the source has finished reporting machines, not when
        /// probing ends; IsProbing tracks that. Each machine is enqueued before the callback is
        /// invoked, so the loop may already be probing it.
        /// </summary>
        public Task BeginProbing(ISource sourceToProbe, Action<ITargetMachine> machineFound)
        {
            return Task.Factory.StartNew(async () =>
                                         {
                                             this.machineFound = machineFound;
                                             StartProcessingQueue();
                                             await sourceToProbe.CollectMachines((machine) =>
                                                                            {
                                                                                this.machineQueue.Enqueue(machine);
                                                                                machineFound(machine);
                                                                            });
                                         }, cancelToken, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
        }

        /// <summary>
        /// Creates a new detection probe each time, so the credentials apply only to detections
        /// started after this call. Passing null is allowed.
        /// </summary>
        public void SetSoftwareDetection(bool doDetectEndPointSoftware, NetworkCredential detectionCredentials = null)
        {
            this.DoDetectEndPointSoftware = doDetectEndPointSoftware;
            DetectionManager = new DetectSoftwareProbe();
            DetectionManager.DetectionCredentials = detectionCredentials;
        }

        public void ClearProbes()
        {
            ClearProbes(true);
        }
        /// <summary>
        /// With cancelProbes true, it pauses first so that CancelInternal waits for the running
        /// tasks, and only then replaces the queue. Machines left in the old queue are dropped
        /// without any of their state being reset.
        /// </summary>
        public void ClearProbes(bool cancelProbes)
        {
            Logger.Info("Clearing existing probes");
            if (cancelProbes)
            {
                PauseProbing();
                CancelInternal();
            }
            var newQueue = new ConcurrentQueue<ITargetMachine>();
            Interlocked.Exchange<ConcurrentQueue<ITargetMachine>>(ref machineQueue, newQueue);
            if (cancelProbes)
            {
                ResumeProbing();
            }
        }

        /// <summary>
        /// Runs on a background task. It stops and waits for current probes, refreshes Nebula data
        /// for up to two seconds, empties the queue, and waits again for stragglers. It then clears
        /// each machine's probed state so the techniques start from scratch, queues the machines
        /// again and resumes.
        /// </summary>
        public Task RequeueMachines(IEnumerable<ITargetMachine> machines)
        {
            return Task.Run(() =>
            {
                Logger.Info("Requeuing and resetting existing machines");
                PauseProbing();
                CancelInternal();
                // Wait with the external token throws OperationCanceledException if that token is
                // cancelled, which faults the returned task before the machines are queued again.
                nebulaDataProbe.RefreshDataFromNebula().Wait(2 * 1000, this.cancelToken);

                ClearProbes(cancelProbes: false);

                try
                {
                    Task[] allProbes = null;
                    lock (runningProbesSync)
                    {
                        allProbes = runningProbes.ToArray();
                    }
                    if (allProbes.Any())
                    {
                        Task.WaitAll(allProbes);
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("Error waiting for existing probes to cancel", e);
                }

                foreach (var m in machines)
                {
                    m.IsProbing = false;
                    m.IsEndpointAgentDeployed = null;
                    m.KnownToBeOnline = null;
                    m.LastSeenByNebula = null;
                    m.OS = null;
                    machineQueue.Enqueue(m);
                }

                ResumeProbing();
            });

        }

        /// <summary>
        /// Only stops new machines from being dequeued; probes already running carry on until they
        /// finish or are cancelled.
        /// </summary>
        public void PauseProbing()
        {
            isPaused = true;
        }

        public void ResumeProbing()
        {
            isPaused = false;
        }

        /// <summary>
        /// These flags pass through to static properties of DetectSoftwareProbe, so they are shared
        /// by all instances and survive SetSoftwareDetection replacing DetectionManager.
        /// </summary>
        public bool DirectoryDetect
        {
            get
            {
                return DetectSoftwareProbe.DirectoryDetect;
            }
            set
            {
                DetectSoftwareProbe.DirectoryDetect = value;
            }
        }

        public bool MacDetect
        {
            get
            {
                return DetectSoftwareProbe.MacDetect;
            }
            set
            {
                DetectSoftwareProbe.MacDetect = value;
            }
        }

        public bool RemoteRegistryDetect
        {
            get
            {
                return DetectSoftwareProbe.RemoteRegistryDetect;
            }
            set
            {
                DetectSoftwareProbe.RemoteRegistryDetect = value;
            }
        }

        public bool SCMDetect
        {
            get
            {
                return DetectSoftwareProbe.SCMDetect;
            }
            set
            {
                DetectSoftwareProbe.SCMDetect = value;
            }
        }

        public bool WMIDetect
        {
            get
            {
                return DetectSoftwareProbe.WMIDetect;
            }
            set
            {
                DetectSoftwareProbe.WMIDetect = value;
            }
        }

        /// <summary>
        /// Set to true by the constructor and changed through SetSoftwareDetection; it is read once
        /// per machine after all techniques have run.
        /// </summary>
        public bool DoDetectEndPointSoftware
        {
            get;
            set;
        }
    }
}
