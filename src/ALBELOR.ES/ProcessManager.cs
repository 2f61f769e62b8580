/*
 * Abstract base that is both a storable state and a message, identified by an init-only Guid.
 */
using System;
using ALBELOR.MQ;

namespace ALBELOR.ES;

public abstract class ProcessManager : IState, IMessage
{
    public Guid ID { get; init; }
}
