/*
 * Carries an EntityManager back from an AquireEntityManager handler to WebEntity.Manager.
 */
using System;

namespace Zalvalin.Frame
{
	public class EntityManagerEventArgs : EventArgs
	{
    public EntityManager Manager;
    public bool EventsDisabled = false;
  }
}
