/*
 * Contract for objects whose Guid Id is settable only during initialization.
 */
using System;

namespace Elvoro.Persistence.Interfaces;

public interface IDto
{
    Guid Id { get; init; }
}
