using OblaRo.Collections;
using OblaRo.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace OblaRo.Dto
{
    /// <summary>
    /// Represents an option information.
    /// </summary>
    /// <typeparam name="TValue">The type of the value.</typeparam>
    [Serializable]
    public class OptionDto<TValue> : DataTransferObject, IXmlSerializable
        where TValue : class
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OptionDto{TValue}"/> class.
        /// </summary>
        public OptionDto()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OptionDto{TValue}"/> class using the specified value.
        /// </summary>
        /// <param name="val">The value of the option.</param>
        public OptionDto(TValue val)
            : this(null, val)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OptionDto{TValue}"/> class using the specified value.
        /// </summary>
        /// <param name="name">The reference name of the option.</param>
        /// <param name="val">The value of the option.</param>
        public OptionDto(string name, TValue val)
        {
            // Name may be null, in which case WriteXml writes no Name attribute.
            Name = name;
            Value = val;
        }

        /// <summary>
        /// This method is reserved and should not be used.
        /// </summary>
        /// <returns>This method always returns <see langword="null"/>.</returns>
        public XmlSchema GetSchema()
        {
            // IXmlSerializable implementations are expected to return null here.
            return null;
        }

        /// <summary>
        /// Converts an object from its XML representation.
        /// </summary>
        /// <param name="reader">The <see cref="XmlReader"/> stream from which the object is deserialized.</param>
        public void ReadXml(XmlReader reader)
        {
            // GetAttribute does not move the reader, so this must run while the reader is still on
            // the option's start element, before ReadStartElement below. A missing attribute gives
            // null.
            Name = reader.GetAttribute("Name");

            // The option's element name is kept so its own end element can be recognised after the
            // value has been read.
            var n = reader.Name;

            // A DTO value is nested as a child element, so the option's start element is consumed
            // first and TryRead starts on the child. Any other value is read with the reader still
            // on the option element.
            bool isDtoInput = typeof(DataTransferObject).IsAssignableFrom(typeof(TValue));

            if (isDtoInput)
                reader.ReadStartElement();

            // Value keeps its current content when TryRead fails.
            if(reader.TryRead<TValue>(out var val))
                Value = val;

            if (isDtoInput)
            {
                // This matches the ReadStartElement above. The steps must stay in this order, or
                // the reader is left at the wrong depth for the next sibling.
                reader.ReadEndElement();

                // Skips whitespace so that the option's own end element can be read
                while (reader.NodeType == XmlNodeType.Whitespace)
                    reader.Read();

                // A further end element is read only when it carries the option's own name, so a
                // parent's end element, or a next option's start element, is never consumed here.
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == n)
                    reader.ReadEndElement();
            }
           
        }

        /// <summary>
        /// Converts an object to its XML representation.
        /// </summary>
        /// <param name="writer">The <see cref="XmlWriter"/> stream to which the object is serialized.</param>
        public void WriteXml(XmlWriter writer)
        {           
            // Null or whitespace names are not written, so such a name reads back as null.
            if (!string.IsNullOrWhiteSpace(Name))
                writer.WriteAttributeString("Name", Name);

            writer.Write(Value);           
        }

        /// <summary>
        /// Gets or sets the name of the option.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the value of the option.
        /// </summary>
        public TValue Value { get; set; }

        /// <summary>
        /// Makes the option this DTO holds: a value that can create a <typeparamref name="TValueCreated"/>
        /// is created, any other is taken as it is. False when the value is of another type or creates
        /// nothing; an option saved without a value (as Custom, whose value comes from elsewhere) is
        /// kept with none. An option saved without a name gets the name the value gives it.
        /// </summary>
        public bool TryCreate<TValueCreated>(
            out Option<TValueCreated> option,
            Action<TValueCreated> isSelectedSetter = null,
            Func<TValueCreated, bool> isSelectedGetter = null)
            where TValueCreated : class
        {
            var value = Value is ICanCreate<TValueCreated> creatable ? creatable.Create() : Value as TValueCreated;
            option = value is null && Value is not null
                ? null
                : Name is null
                    ? new Option<TValueCreated>(value, isSelectedSetter, isSelectedGetter)
                    : new Option<TValueCreated>(Name, value, isSelectedSetter, isSelectedGetter);
            return option is not null;
        }
    }

    /// <summary>
    /// Creator class for <see cref="OptionDto{TValue}"/> without the need for explicit generic arguments.
    /// </summary>
    public static class OptionDto
    {
        /// <summary>
        /// Creates a <see cref="OptionDto{TValue}"/> instance.
        /// </summary>
        /// <typeparam name="TValue">The type of the value.</typeparam>
        /// <param name="option">The <see cref="Option{TValue}"/>.</param>
        /// <returns>The new instance.</returns>
        public static OptionDto<TValue> Create<TValue>(Option<TValue> option)
            where TValue : class
        {
            return Create(option.Name, option.Value);
        }

        /// <summary>
        /// Creates a <see cref="OptionDto{TValue}"/> instance.
        /// </summary>
        /// <typeparam name="TValue">The type of the value.</typeparam>
        /// <param name="val">The value of the option.</param>
        /// <returns>The new instance.</returns>
        public static OptionDto<TValue> Create<TValue>(TValue val)
            where TValue : class
        {
            return new OptionDto<TValue>(val);
        }

        /// <summary>
        /// Creates a <see cref="OptionDto{TValue}"/> instance.
        /// </summary>
        /// <typeparam name="TValue">The type of the value.</typeparam>
        /// <param name="name">The reference name of the option.</param>
        /// <param name="val">The value of the option.</param>
        /// <returns>The new instance.</returns>
        public static OptionDto<TValue> Create<TValue>(string name, TValue val)
            where TValue : class
        {
            return new OptionDto<TValue>(name, val);
        }

        /// <summary>
        /// Creates an array of <see cref="OptionDto{TValue}"/> instances.
        /// </summary>
        /// <typeparam name="TValue">The type of the value.</typeparam>
        /// <param name="values">The values to use to create individual options.</param>
        /// <returns>The new array instance.</returns>
        public static OptionDto<TValue>[] CreateEach<TValue>(IReadOnlyArray<TValue> values)
            where TValue : class
        {
            // A null source gives an empty array, never null. The options created here have no
            // name.
            return values?.SelectToArray<TValue, OptionDto<TValue>>(c => OptionDto.Create<TValue>(c)) ??
                Array.Empty<OptionDto<TValue>>();
        }

        /// <summary>
        /// Creates an array of <see cref="OptionDto{TValue}"/> instances.
        /// </summary>
        /// <typeparam name="TValue">The type of the value.</typeparam>
        /// <param name="options">The <see cref="Options{TValue}"/> to export as Dtos.</param>
        /// <returns>The new array instance.</returns>
        public static OptionDto<TValue>[] CreateEach<TValue>(Options<TValue> options)
            where TValue : class
        {
            // Exports every option, defaults included, each with its name.
            return options?.GetOptions()
                .SelectToArray((Option<TValue> c) => OptionDto.Create<TValue>(c.Name, c.Value)) ??
                Array.Empty<OptionDto<TValue>>();
        }

        /// <summary>
        /// Creates an array of <see cref="OptionDto{TValue}"/> instances from the non-default options.
        /// </summary>
        /// <typeparam name="TValue">The type of the value.</typeparam>
        /// <typeparam name="TValueDto">The type of the exported value.</typeparam>
        /// <param name="options">The <see cref="Options{TValue}"/> to export as Dtos.</param>
        /// <param name="factory">The callback that converts each value.</param>
        /// <returns>The new array instance.</returns>
        public static OptionDto<TValueDto>[] CreateEach<TValue, TValueDto>(
            Options<TValue> options, Func<TValue, TValueDto> factory)
            where TValue : class where TValueDto : class
        {
            // Only non-default options are exported. The factory runs once for each of them, and
            // its result is stored as the value.
            return options?.GetNonDefaultOptions()
                .SelectToArray(c => OptionDto.Create<TValueDto>(c.Name, factory(c.Value))) ??
                Array.Empty<OptionDto<TValueDto>>();
        }

        /// <summary>
        /// Attempts to convert each Dto option to a options instance.
        /// </summary>
        /// <typeparam name="TValueDto">The type of the serialized value.</typeparam>
        /// <typeparam name="TValueCreated">The type of the created value.</typeparam>
        /// <param name="options">The options to convert.</param>
        /// <param name="instances">The source of the option instances.</param>
        /// <param name="valueSetter">Optional callback invoked for each created value instance.</param>
        /// <param name="isSelectedGetter">Optional callback to gauge whether the newly created value should be selected
        /// as the default.</param>
        /// <returns><c>true</c> when at least one option was created; otherwise <c>false</c>.</returns>
        public static bool TryCreateEach<TValueDto, TValueCreated>(
            this OptionDto<TValueDto>[] options,
            out IReadOnlyArray<Option<TValueCreated>> instances,
            Action<TValueCreated> valueSetter = null,
            Func<TValueCreated, bool> isSelectedGetter = null)
            where TValueDto : class where TValueCreated : class
        {
            // On every false return, instances is the shared empty array, never null.
            if (options == null)
            {
                instances = ReadOnlyArray<Option<TValueCreated>>.Empty;
                return false;
            }

            var instanceList = new List<Option<TValueCreated>>();

            foreach (var o in options)
            {
                // Options that fail to convert are skipped, and the rest keep their order.
                if (o.TryCreate(out var instance, valueSetter, isSelectedGetter))
                    instanceList.Add(instance);
            }

            // Returns false when nothing converted, even if the input was not empty. For example,
            // three options that all fail give false and an empty result.
            if (instanceList.Count == 0)
            {
                instances = ReadOnlyArray<Option<TValueCreated>>.Empty;
                return false;
            }

            instances = instanceList.AsReadOnlyArray();
            return true;
        }

        /// <summary>
        /// Attempts to convert each Dto option to a options instance.
        /// </summary>
        /// <typeparam name="TValue">The type of the value.</typeparam>
        /// <param name="options">The options to convert.</param>
        /// <param name="instances">The source of the option instances.</param>
        /// <param name="valueSetter">Optional callback invoked for each created value instance.</param>
        /// <param name="isSelectedGetter">Optional callback to gauge whether the newly created value should be selected
        /// as the default.</param>
        /// <returns><c>true</c> when at least one option was created; otherwise <c>false</c>.</returns>
        public static bool TryCreateEach<TValue>(
            this OptionDto<TValue>[] options,
            out IReadOnlyArray<Option<TValue>> instances,
            Action<TValue> valueSetter = null,
            Func<TValue, bool> isSelectedGetter = null)
            where TValue : class
        {
            // Runs the same conversion with the serialized and created value types equal.
            return TryCreateEach<TValue, TValue>(options, out instances, valueSetter, isSelectedGetter);
        }
    }
}
