using Aspose.OMR.Api;
using Aspose.OMR.Recognition.Enums;
using System.Collections.Concurrent;
using System.IO;

namespace TORLANIX.Utils
{
    /// <summary>
    /// Thread-safe singleton pool for Aspose OmrEngine + TemplateProcessor instances.
    /// Creates once per unique template path, reuses across all scans.
    /// </summary>
    public sealed class OmrEnginePool : IDisposable
    {
        /// <summary>
        /// Lazy&lt;T&gt; defaults to thread-safe creation, so only one pool is ever built.
        /// </summary>
        private static readonly Lazy<OmrEnginePool> _instance = new(() => new OmrEnginePool());
        public static OmrEnginePool Instance => _instance.Value;

        /// <summary>
        /// There is one bag of idle processors per template path. Keys are compared as exact
        /// strings, so two spellings of the same file get separate bags.
        /// </summary>
        private readonly ConcurrentDictionary<string, ConcurrentBag<TemplateProcessorLease>> _pools = new();
        private readonly int _maxPoolSize = Math.Max(1, Environment.ProcessorCount);
        private bool _disposed;

        private OmrEnginePool() { }

        /// <summary>
        /// Rents an OmrEngine + TemplateProcessor for the given template.
        /// Creates a new TemplateProcessor only if none is available for this template.
        /// </summary>
        public PooledLease Rent(string templatePath)
        {
            if (string.IsNullOrEmpty(templatePath))
                throw new ArgumentNullException(nameof(templatePath));

            if (!File.Exists(templatePath))
                throw new FileNotFoundException("Template not found for OMR pool.", templatePath);

            // Under contention GetOrAdd may run the factory more than once, but only one bag is
            // stored and returned.
            var bag = _pools.GetOrAdd(templatePath, _ => new ConcurrentBag<TemplateProcessorLease>());

            // An idle processor is reused when one has been returned. Otherwise a new engine is
            // created, so the number of instances grows to match peak concurrent rentals.
            if (bag.TryTake(out var existing))
                return new PooledLease(existing, bag);

            // Create new engine + template processor
            var engine = new OmrEngine();
            var processor = engine.GetTemplateProcessor(templatePath, FormValidationLogic.All)
                ?? throw new InvalidOperationException($"Failed to create TemplateProcessor for: {templatePath}");

            var lease = new TemplateProcessorLease(engine, processor);
            return new PooledLease(lease, bag);
        }

        /// <summary>
        /// Clears all pooled engines. Call during app shutdown.
        /// </summary>
        public void Dispose()
        {
            // This only empties the dictionary. Leases still out hold their own bag reference and
            // return into that bag, which is no longer reachable from the pool.
            if (_disposed) return;
            _disposed = true;

            _pools.Clear();
        }

        /// <summary>
        /// Internal holder for one leased set of engine + processor.
        /// </summary>
        internal class TemplateProcessorLease
        {
            public readonly OmrEngine Engine;
            public readonly TemplateProcessor Processor;

            public TemplateProcessorLease(OmrEngine engine, TemplateProcessor processor)
            {
                Engine = engine;
                Processor = processor;
            }
        }

        /// <summary>
        /// Returned lease — disposing returns the processor to the pool.
        /// Caller does NOT own the engine/processor; just use .Processor.
        /// </summary>
        public class PooledLease : IDisposable
        {
            private readonly TemplateProcessorLease _lease;
            private readonly ConcurrentBag<TemplateProcessorLease> _bag;
            private bool _returned;

            /// <summary>The leased template processor, ready for Recognize() calls.</summary>
            public TemplateProcessor Processor => _lease.Processor;

            internal PooledLease(TemplateProcessorLease lease, ConcurrentBag<TemplateProcessorLease> bag)
            {
                _lease = lease;
                _bag = bag;
            }

            /// <summary>
            /// The _returned flag keeps a second Dispose from adding the same lease twice. A
            /// duplicate entry would let two renters share one processor.
            /// </summary>
            public void Dispose()
            {
                if (_returned) return;
                _returned = true;
                // Do NOT dispose the engine/processor — return to pool for reuse
                _bag.Add(_lease);
            }
        }
    }
}
