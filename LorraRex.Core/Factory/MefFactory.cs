/*
 * Gathers MEF catalogs from subclasses and turns them into one composition container on the first
 * read of Container. Subclasses call Add in their constructors; the container aggregates the
 * catalogs queued by then and is built once, under a lock, with thread-safe composition enabled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;

namespace LorraRex.Core.Factory
{
	public class MefFactory
	{
		private Queue<ComposablePartCatalog> catalogs;
		protected void Add(TypeCollection types)
		{
			var typeCatalog = new TypeCatalog(types);
			Add(typeCatalog);
		}

		protected void Add(ComposablePartCatalog catalog)
		{
			if (catalogs == null)
			{
				if (container != null)
					throw new InvalidOperationException("Container already constructed");
				catalogs = new Queue<ComposablePartCatalog>();
			}
			
			catalogs.Enqueue(catalog);
		}

		CompositionContainer container;
		internal CompositionContainer Container
		{
			get
			{
				if (container == null)
				{
					// Reading Container with no catalog added throws rather than building an empty
					// container.
					if (catalogs == null)
						throw new InvalidOperationException("No catalogs");
					// Double-checked so only the first caller builds; the queue doubles as the
					// lock object.
					lock (catalogs)
					{
						if (container == null)
						{
							container = CreateCompositionContainer(catalogs);
						}
					}
				}
				return container;
			}
		}

		protected virtual CompositionContainer CreateCompositionContainer(IEnumerable<ComposablePartCatalog> catalogs)
		{
			return new CompositionContainer(new AggregateCatalog(catalogs), true);
		}
	}
}
