using System;
using ALBELOR.MQ;

namespace ALBELOR.ES;

/// <summary>
/// Defines properties needed to trace a transaction flow through the system.  There shouldn't be a need for anything outside the ES assembly to know about these properties.
/// </summary>
public interface IAggregateMessage : IMessage
{
    // Items that uniquely identify this instance of this transaction and its publisher
    Guid IssuedBy { get; }
    /// <summary>
    /// IssuedBy and MessageID identify this one message and its publisher; neither says which
    /// aggregate it concerns, which the generic interface below adds.
    /// </summary>
    Guid MessageID { get; }

    // Items that identify this instance of this transaction in the context of its chain
    Guid CausationID { get; }
    /// <summary>
    /// These two trace a flow across messages and are kept apart from MessageID, which only
    /// identifies this single instance.
    /// </summary>
    Guid CorrelationID { get; }

    // Items that identify timing of this instance of this transaction
    DateTimeOffset Timestamp { get; }
}

/*
 * Almost all of the data manipulated by this bounded context is acted upon in the context of a specific aggregate.  
 * These interfaces enforce that requirement so that we only have to verify that each message object implements the 
 * generic interface for the correct type with an aggregate instance id of the right type and we can skip manually 
 * writing tests to ensure that every object is structured in the correct way to provide the id and correct type, 
 * reducing the amount of manual testing needed later in the development cycle.  
 */

/// <summary>
/// Defines IAggregateMessage so aggregate messages can be easily defined
/// </summary>
public interface IAggregateMessage<T> : IAggregateMessage
{
    // Items that uniquely identify the aggregate that this state pertains to
    AggregateID<T> ID { get; }
}
