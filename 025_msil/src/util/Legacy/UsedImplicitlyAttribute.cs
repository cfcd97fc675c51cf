/*
 * Declares code-analysis annotation attributes. Because each one is Conditional, applying it
 * leaves no metadata unless the named compilation symbol is defined. They carry no runtime
 * behavior, and only the contract annotation stores any data.
 */
using System;
using System.Diagnostics;

namespace JetBrains.Annotations
{
    [AttributeUsage(AttributeTargets.All)]
    [Conditional("JETBRAINS_ANNOTATIONS")]
    sealed class UsedImplicitlyAttribute : Attribute { }

    /// <summary>
    /// AllowMultiple lets one method carry several contracts.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    [Conditional("JETBRAINS_ANNOTATIONS")]
    sealed class ContractAnnotationAttribute : Attribute
    {
        /// <summary>
        /// Forwards with ForceFullStates set to false.
        /// </summary>
        public ContractAnnotationAttribute(string contract) : this(contract, false) { }

        public ContractAnnotationAttribute(string contract, bool forceFullStates)
        {
            Contract = contract;
            ForceFullStates = forceFullStates;
        }

        public string Contract { get; private set; }
        public bool ForceFullStates { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    [Conditional("JETBRAINS_ANNOTATIONS")]
    sealed class InstantHandleAttribute : Attribute { }

    /// <summary>
    /// Applies to most member and type kinds, but not to structs or enums.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property
                    | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface
                    | AttributeTargets.Parameter | AttributeTargets.Delegate | AttributeTargets.GenericParameter)]
    [Conditional("JETBRAINS_ANNOTATIONS")]
    sealed class NotNullAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property
        | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface
        | AttributeTargets.Parameter | AttributeTargets.Delegate | AttributeTargets.GenericParameter)]
    [Conditional("JETBRAINS_ANNOTATIONS")]
    sealed class CanBeNullAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum
                    | AttributeTargets.Interface)]
    [Conditional("JETBRAINS_ANNOTATIONS")]
    sealed class NoReorderAttribute : Attribute { }
}
