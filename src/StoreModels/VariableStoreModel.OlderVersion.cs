/*
 * Defines the stored form of a variable and converts it to and from VariableSnapshot. Scope and
 * property are kept as their input strings and are rebuilt into value objects on load.
 */
using StEditor.Application.Domain.ProgramCode;
using System;

namespace StEditor.DAL.StoreModels
{
    internal sealed class VariableStoreModel
    {
        public string Name { get; init; }
        public string Scope { get; init; }
        public string TypeName { get; init; }
        public object? DefaultValue { get; init; }
        public string Property { get; init; }
        public string Comment { get; init; }

        internal static VariableStoreModel From(VariableSnapshot snapshot)
        {
            return new VariableStoreModel()
            {
                Name = snapshot.Name,
                Scope = snapshot.Scope.GetInputValue(),
                TypeName = snapshot.TypeName,
                DefaultValue = snapshot.DefaultValue,
                Property = snapshot.Property.GetInputValue(),
                Comment = snapshot.Comment,
            };
        }

        /// <summary>
        /// A new Guid is made on every call, so identity does not survive a save and load. Two
        /// calls on the same model give snapshots with different ids.
        /// </summary>
        internal VariableSnapshot CreateSnapshot()
        {
            return new VariableSnapshot(
                Guid.NewGuid(),
                Name,
                new VariableScope(Scope),
                TypeName,
                new VariableProperty(Property),
                Comment,
                DefaultValue
            );
        }
    }
}
