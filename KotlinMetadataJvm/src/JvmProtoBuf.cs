/*
 * Defines protobuf-net message contracts for metadata records: type tables, constructors,
 * functions, properties, value parameters, type aliases, enum entries, version requirements,
 * contracts and effects, plus a package fragment that groups classes, string and qualified-name
 * tables and a package. Every class implements IExtensible, so fields it does not declare are kept
 * in an extension object and survive a read-then-write round trip. Optional scalars live in
 * nullable backing fields: the getter substitutes a default, ShouldSerializeX reports whether a
 * value was set, and ResetX clears it. Messages nest through list and reference properties; for
 * example, Function holds ValueParameters, a TypeTable and a Contract, whose Effects hold
 * Expressions.
 */
namespace org.jetbrains.kotlin.metadata.jvm
{
  /// <summary>
  /// ProtoContract makes this class serializable by protobuf-net, and only members carrying a
  /// ProtoMember tag take part.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  internal class TypeTable : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// Holds wire fields that no ProtoMember in this class declares. It stays null until
    /// GetExtensionObject is called with createIfMissing set to true.
    /// </summary>
    private global::ProtoBuf.IExtension __pbn__extensionData;

    /// <summary>
    /// This is an explicit interface implementation, so the extension object is reachable only
    /// through an IExtensible reference, not as a public member of the class.
    /// </summary>
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing) {
      // Passing the field by ref lets the helper create and store the extension object in place.
      // With createIfMissing false it returns whatever is stored, which may be null.
      return global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
    }

    /// <summary>
    /// Repeated field 1. Each element is a nested Type message, kept in stream order. It starts as
    /// an empty list, so callers can add without a null check, and an absent field leaves it empty.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, Name = @"type")]
    public System.Collections.Generic.List<global::org.jetbrains.kotlin.metadata.jvm.Type> Types { get; set; } = new System.Collections.Generic.List<global::org.jetbrains.kotlin.metadata.jvm.Type>();
    /// <summary>
    /// Null means no value was set or read. This is the only way to tell an explicit -1 apart from
    /// an absent field.
    /// </summary>
    private int? __pbn__FirstNullable;

    /// <summary>
    /// When the field is absent the value is -1, not 0. The DefaultValue attribute states the same
    /// -1 as the getter, so the two literals have to change together.
    /// </summary>
    [global::ProtoBuf.ProtoMember(2, Name = @"first_nullable")]
    [global::System.ComponentModel.DefaultValue(-1)]
    public int FirstNullable
    {
      // Example: a fresh TypeTable reads -1 and ShouldSerializeFirstNullable is false. After
      // FirstNullable = 0 it reads 0, and field 2 is written with 0.
      get { return __pbn__FirstNullable ?? -1; }
      set { __pbn__FirstNullable = value; }
    }
    /// <summary>
    /// protobuf-net calls this by naming convention to decide whether to write field 2. Presence
    /// decides, not the value, so an explicitly assigned -1 is still written.
    /// </summary>
    public bool ShouldSerializeFirstNullable() => __pbn__FirstNullable != null;
    /// <summary>
    /// Setting the backing field back to null makes the getter fall back to -1 and stops field 2
    /// from being written.
    /// </summary>
    public void ResetFirstNullable() { __pbn__FirstNullable = default; }
  }

  [global::ProtoBuf.ProtoContract()]
  internal class Constructor : global::ProtoBuf.IExtensible
  {
    private global::ProtoBuf.IExtension __pbn__extensionData;

    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing) {
      return global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
    }

    /// <summary>
    /// Tag 2 is declared before tag 1. protobuf-net matches fields by tag number, so the order of
    /// members in the class does not affect the wire format.
    /// </summary>
    [global::ProtoBuf.ProtoMember(2, Name = @"value_parameter")]
    public System.Collections.Generic.List<global::org.jetbrains.kotlin.metadata.jvm.ValueParameter> ValueParameters { get; set; } = new System.Collections.Generic.List<global::org.jetbrains.kotlin.metadata.jvm.ValueParameter>();
    private int? __pbn__Flags;

    /// <summary>
    /// Reads 6 when absent. The value is only stored and passed through here; no code in this file
    /// interprets its bits.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, Name = @"flags")]
    [global::System.ComponentModel.DefaultValue(6)]
    public int Flags
    {
      get { return __pbn__Flags ?? (int)6; }
      set { __pbn__Flags = value; }
    }
    /// <summary>
    /// An explicitly assigned 6 still counts as present and is written; only Reset or a fresh
    /// object suppresses tag 1.
    /// </summary>
    public bool ShouldSerializeFlags() => __pbn__Flags != null;
    public void ResetFlags() { __pbn__Flags = default; }

    /// <summary>
    /// Repeated int field 31. Unlike the lists, it has no initialiser, so it is null on a new
    /// object and stays null after reading a message without this field. Check it before indexing.
    /// </summary>
    [global::ProtoBuf.ProtoMember(31, Name = @"version_requirement")]
    public int[] VersionRequirements { get; set; }
  }

  [global::ProtoBuf.ProtoContract()]
  internal class Function : global::ProtoBuf.IExtensible
  {
    private global::ProtoBuf.IExtension __pbn__extensionData;

    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing) {
      return global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
    }

    /// <summary>
    /// Type parameters use tag 4 and value parameters use tag 6. Decoded elements are appended in
    /// stream order, and both lists start empty.
    /// </summary>
    [global::ProtoBuf.ProtoMember(4, Name = @"type_parameter")]
    public System.Collections.Generic.List<global::org.jetbrains.kotlin.metadata.jvm.TypeParameter> TypeParameters { get; set; } = new System.Collections.Generic.List<global::org.jetbrains.kotlin.metadata.jvm.TypeParameter>();
    [global::ProtoBuf.ProtoMember(6, Name = @"value_parameter")]
    public System.Collections.Generic.List<global::org.jetbrains.kotlin.metadata.jvm.ValueParameter> ValueParameters { get; set; } = new System.Collections.Generic.List<global::org.jetbrains.kotlin.metadata.jvm.ValueParameter>();
    private int? __pbn__Flags;

    /// <summary>
    /// Flags (tag 9) and OldFlags (tag 1) both fall back to 6 but are separate fields: setting one
    /// never changes what the other reads or writes.
    /// </summary>
    [global::ProtoBuf.ProtoMember(9, Name = @"flags")]
    [global::System.ComponentModel.DefaultValue(6)]
    public int Flags
    {
      get { return __pbn__Flags ?? (int)6; }
      set { __pbn__Flags = value; }
    }
    public bool ShouldSerializeFlags() => __pbn__Flags != null;
    public void ResetFlags() { __pbn__Flags = default; }

    private int? __pbn__OldFlags;

    /// <summary>
    /// OldFlags has its own presence flag, so a message may carry it, Flags, both, or neither.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, Name = @"old_flags")]
    [global::System.ComponentModel.DefaultValue(6)]
    public int OldFlags
    {
      get { return __pbn__OldFlags ?? (int)6; }
      set { __pbn__OldFlags = value; }
    }
    public bool ShouldSerializeOldFlags() => __pbn__OldFlags != null;
    public void ResetOldFlags() { __pbn__OldFlags = default; }

    /// <summary>
    /// IsRequired makes protobuf-net always write tag 2, even when the value is 0. The field has no
    /// backing nullable, so an absent name and an explicit 0 look the same here.
    /// </summary>
    [global::ProtoBuf.ProtoMember(2, IsRequired = true, Name = @"name")]
    public int Name { get; set; }
    /// <summary>
    /// An inline nested message that is null when absent. ReturnTypeId at tag 7 is a separate int,
    /// and neither getter consults the other.
    /// </summary>
    [global::ProtoBuf.ProtoMember(3, Name = @"return_type")]
    public global::org.jetbrains.kotlin.metadata.jvm.Type ReturnType { get; set; }
    private int? __pbn__ReturnTypeId;

    [global::ProtoBuf.ProtoMember(7, Name = @"return_type_id")]
    public int ReturnTypeId
    {
      // Reads 0 when absent. Use ShouldSerializeReturnTypeId to tell an unset id from an explicit
      // 0.
      get { return __pbn__ReturnTypeId ?? default(int); }
      set { __pbn__ReturnTypeId = value; }
    }
    public bool ShouldSerializeReturnTypeId() => __pbn__ReturnTypeId != null;
    public void ResetReturnTypeId() { __pbn__ReturnTypeId = default; }

    /// <summary>
    /// This is the same pairing of inline message and int as for the return type, here at tags 5
    /// and 8.
    /// </summary>
    [global::ProtoBuf.ProtoMember(5, Name = @"receiver_type")]
    public global::org.jetbrains.kotlin.metadata.jvm.Type ReceiverType { get; set; }
    private int? __pbn__ReceiverTypeId;

    [global::ProtoBuf.ProtoMember(8, Name = @"receiver_type_id")]
    public int ReceiverTypeId
    {
      get { return __pbn__ReceiverTypeId ?? default(int); }
      set { __pbn__ReceiverTypeId = value; }
    }
    public bool ShouldSerializeReceiverTypeId() => __pbn__ReceiverTypeId != null;
    public void ResetReceiverTypeId() { __pbn__ReceiverTypeId = default; }

    /// <summary>
    /// Tags 30 to 32 are the highest in this message. TypeTable and Contract are references that
    /// stay null unless assigned or present in the stream.
    /// </summary>
    [global::ProtoBuf.ProtoMember(30, Name = @"type_table")]
    public global::org.jetbrains.kotlin.metadata.jvm.TypeTable TypeTable { get; set; }
    [global::ProtoBuf.ProtoMember(31, Name = @"version_requirement")]
    public int[] VersionRequirements { get; set; }
    [global::ProtoBuf.ProtoMember(32, Name = @"contract")]
    public global::org.jetbrains.kotlin.metadata.jvm.Contract Contract { get; set; }
  }

  [global::ProtoBuf.ProtoContract()]
  internal class Property : global::ProtoBuf.IExtensible
  {
    private global::ProtoBuf.IExtension __pbn__extensionData;

    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing) {
      return global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
    }

    [global::ProtoBuf.ProtoMember(4, Name = @"type_parameter")]
    public System.Collections.Generic.List<global::org.jetbrains.kotlin.metadata.jvm.TypeParameter> TypeParameters { get; set; } = new System.Collections.Generic.List<global::org.jetbrains.kotlin.metadata.jvm.TypeParameter>();
    private int? __pbn__Flags;

    /// <summary>
    /// Flags default to 518 and OldFlags to 2054, unlike Function, where both default to 6. In each
    /// property the getter literal and the DefaultValue attribute must match.
    /// </summary>
    [global::ProtoBuf.ProtoMember(11, Name = @"flags")]
    [global::System.ComponentModel.DefaultValue(518)]
    public int Flags
    {
      get { return __pbn__Flags ?? (int)518; }
      set { __pbn__Flags = value; }
    }
    public bool ShouldSerializeFlags() => __pbn__Flags != null;
    public void ResetFlags() { __pbn__Flags = default; }

    private int? __pbn__OldFlags;

    [global::ProtoBuf.ProtoMember(1, Name = @"old_flags")]
    [global::System.ComponentModel.DefaultValue(2054)]
    public int OldFlags
    {
      get { return __pbn__OldFlags ?? (int)2054; }
      set { __pbn__OldFlags = value; }
    }
    public bool ShouldSerializeOldFlags() => __pbn__OldFlags != null;
    public void ResetOldFlags() { __pbn__OldFlags = default; }

    /// <summary>
    /// As in Function, the name is required and always written, with no presence tracking.
    /// </summary>
    [global::ProtoBuf.ProtoMember(2, IsRequired = true, Name = @"name")]
    public int Name { get; set; }
    [global::ProtoBuf.ProtoMember(3, Name = @"return_type")]
    public global::org.jetbrains.kotlin.metadata.jvm.Type ReturnType { get; set; }
    private int? __pbn__ReturnTypeId;

    /// <summary>
    /// The return type id uses tag 9 here, not 7 as in Function, and the receiver type id uses tag
    /// 10. Tags are per message, so check the tag numbers when copying members between classes.
    /// </summary>
    [global::ProtoBuf.ProtoMember(9, Name = @"return_type_id")]
    public int ReturnTypeId
    {
      get { return __pbn__ReturnTypeId ?? default(int); }
      set { __pbn__ReturnTypeId = value; }
    }
    public bool ShouldSerializeReturnTypeId() => __pbn__ReturnTypeId != null;
    public void ResetReturnTypeId() { __pbn__ReturnTypeId = default; }

    [global::ProtoBuf.ProtoMember(5, Name = @"receiver_type")]
    public global::org.jetbrains.kotlin.metadata.jvm.Type ReceiverType { get; set; }
    private int? __pbn__ReceiverTypeId;

    [global::ProtoBuf.ProtoMember(10, Name = @"receiver_type_id")]
    public int ReceiverTypeId
    {
      get { return __pbn__ReceiverTypeId ?? default(int); }
      set { __pbn__ReceiverTypeId = value; }
    }
    public bool ShouldSerializeReceiverTypeId() => __pbn__ReceiverTypeId != null;
    public void ResetReceiverTypeId() { __pbn__ReceiverTypeId = default; }

    /// <summary>
    /// A single nested ValueParameter, not a list, at tag 6. It is null when absent.
    /// </summary>
    [global::ProtoBuf.ProtoMember(6, Name = @"setter_value_parameter")]
    public global::org.jetbrains.kotlin.metadata.jvm.ValueParameter SetterValueParameter { get; set; }
    private int? __pbn__GetterFlags;

    /// <summary>
    /// Getter and setter flags carry no DefaultValue attribute and read as 0 when absent. Only
    /// ShouldSerialize reveals whether they were set.
    /// </summary>
    [global::ProtoBuf.ProtoMember(7, Name = @"getter_flags")]
    public int GetterFlags
    {
      get { return __pbn__GetterFlags ?? default(int); }
      set { __pbn__GetterFlags = value; }
    }
    public bool ShouldSerializeGetterFlags() => __pbn__GetterFlags != null;
    public void ResetGetterFlags() { __pbn__GetterFlags = default; }

    private int? __pbn__SetterFlags;

    [global::ProtoBuf.ProtoMember(8, Name = @"setter_flags")]
    public int SetterFlags
    {
      get { return __pbn__SetterFlags ?? default(int); }
      set { __pbn__SetterFlags = value; }
    }
    public bool ShouldSerializeSetterFlags() => __pbn__SetterFlags != null;
    public void ResetSetterFlags() { __pbn__SetterFlags = default; }

    /// <summary>
    /// Same nullable int array as in Constructor and Function, also at tag 31. It is null unless
    /// assigned or read.
    /// </summary>
    [global::ProtoBuf.ProtoMember(31, Name = @"version_requirement")]
    public int[] VersionRequirements { get; set; }
  }

  [global::ProtoBuf.ProtoContract()]
  internal class ValueParameter : global::ProtoBuf.IExtensible
  {
    private global::ProtoBuf.IExtension __pbn__extensionData;

    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing) {
      return global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
    }

    private int? __pbn__Flags;

    /// <summary>
    /// DefaultValue(default(int)) states 0, the same value the getter falls back to, so absence and
    /// an unset field both read 0.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, Name = @"flags")]
    [global::System.ComponentModel.DefaultValue(default(int))]
    public int Flags
    {
      get { return __pbn__Flags ?? default(int); }
      set { __pbn__Flags = value; }
    }
    public bool ShouldSerializeFlags() => __pbn__Flags != null;
    public void ResetFlags() { __pbn__Flags = default; }

    /// <summary>
    /// Required like the other names: it is always written and reads 0 if never assigned.
    /// </summary>
    [global::ProtoBuf.ProtoMember(2, IsRequired = true, Name = @"name")]
    public int Name { get; set; }
    /// <summary>
    /// Type (tag 3) with TypeId (tag 5), and VarargElementType (tag 4) with VarargElementTypeId
    /// (tag 6), are two independent pairs. An absent message is null and an absent id reads 0.
    /// </summary>
    [global::ProtoBuf.ProtoMember(3, Name = @"type")]
    public global::org.jetbrains.kotlin.metadata.jvm.Type Type { get; set; }
    private int? __pbn__TypeId;

    [global::ProtoBuf.ProtoMember(5, Name = @"type_id")]
    public int TypeId
    {
      get { return __pbn__TypeId ?? default(int); }
      set { __pbn__TypeId = value; }
    }
    public bool ShouldSerializeTypeId() => __pbn__TypeId != null;
    public void ResetTypeId() { __pbn__TypeId = default; }

    [global::ProtoBuf.ProtoMember(4, Name = @"vararg_element_type")]
    public global::org.jetbrains.kotlin.metadata.jvm.Type VarargElementType { get; set; }
    private int? __pbn__VarargElementTypeId;

    [global::ProtoBuf.ProtoMember(6, Name = @"vararg_element_type_id")]
    public int VarargElementTypeId
    {
      get { return __pbn__VarargElementTypeId ?? default(int); }
      set { __pbn__VarargElementTypeId = value; }
    }
    public bool ShouldSerializeVarargElementTypeId() => __pbn__VarargElementTypeId != null;
    public void ResetVarargElementTypeId() { __pbn__VarargElementTypeId = default; }
  }

  [global::ProtoBuf.ProtoContract()]
  internal class TypeAlias : global::ProtoBuf.IExtensible
  {
    private global::ProtoBuf.IExtension __pbn__extensionData;

    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing) {
      return global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
    }

    /// <summary>
    /// Falls back to 6, like Constructor and Function flags, with presence tracked separately.
    /// </summary>
    private int? __pbn__Flags;

    [global::ProtoBuf.ProtoMember(1, Name = @"flags")]
    [global::System.ComponentModel.DefaultValue(6)]
    public int Flags
    {
      get { return __pbn__Flags ?? (int)6; }
      set { __pbn__Flags = value; }
    }
    public bool ShouldSerializeFlags() => __pbn__Flags != null;
    public void ResetFlags() { __pbn__Flags = default; }

    [global::ProtoBuf.ProtoMember(2, IsRequired = true, Name = @"name")]
    public int Name { get; set; }
    [global::ProtoBuf.ProtoMember(3, Name = @"type_parameter")]
    public System.Collections.Generic.List<global::org.jetbrains.kotlin.metadata.jvm.TypeParameter> TypeParameters { get; set; } = new System.Collections.Generic.List<global::org.jetbrains.kotlin.metadata.jvm.TypeParameter>();
    /// <summary>
    /// The underlying type uses tags 4 and 5 and the expanded type uses tags 6 and 7. The inline
    /// message takes the lower tag of each pair, the reverse of the member order in this class.
    /// </summary>
    private int? __pbn__UnderlyingTypeId;

    [global::ProtoBuf.ProtoMember(5, Name = @"underlying_type_id")]
    public int UnderlyingTypeId
    {
      get { return __pbn__UnderlyingTypeId ?? default(int); }
      set { __pbn__UnderlyingTypeId = value; }
    }
    public bool ShouldSerializeUnderlyingTypeId() => __pbn__UnderlyingTypeId != null;
    public void ResetUnderlyingTypeId() { __pbn__UnderlyingTypeId = default; }

    [global::ProtoBuf.ProtoMember(4, Name = @"underlying_type")]
    public global::org.jetbrains.kotlin.metadata.jvm.Type UnderlyingType { get; set; }
    private int? __pbn__ExpandedTypeId;

    [global::ProtoBuf.ProtoMember(7, Name = @"expanded_type_id")]
    public int ExpandedTypeId
    {
      get { return __pbn__ExpandedTypeId ?? default(int); }
      set { __pbn__ExpandedTypeId = value; }
    }
    public bool ShouldSerializeExpandedTypeId() => __pbn__ExpandedTypeId != null;
    public void ResetExpandedTypeId() { __pbn__ExpandedTypeId = default; }

    [global::ProtoBuf.ProtoMember(6, Name = @"expanded_type")]
    public global::org.jetbrains.kotlin.metadata.jvm.Type ExpandedType { get; set; }
    /// <summary>
    /// Repeated tag 8, starting empty. Each Annotation declares no members of its own, so its
    /// fields pass through as extension data.
    /// </summary>
    [global::ProtoBuf.ProtoMember(8, Name = @"annotation")]
    public System.Collections.Generic.List<global::org.jetbrains.kotlin.metadata.jvm.Annotation> Annotations { get; set; } = new System.Collections.Generic.List<global::org.jetbrains.kotlin.metadata.jvm.Annotation>();
    /// <summary>
    /// Tag 31 holds the version requirements here too, and the array is null when absent.
    /// </summary>
    [global::ProtoBuf.ProtoMember(31, Name = @"version_requirement")]
    public int[] VersionRequirements { get; set; }
  }

  [global::ProtoBuf.ProtoContract()]
  internal class EnumEntry : global::ProtoBuf.IExtensible
  {
    private global::ProtoBuf.IExtension __pbn__extensionData;

    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing) {
      return global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
    }

    /// <summary>
    /// Unlike the names in Function, Property, ValueParameter and TypeAlias, this name is optional.
    /// It has presence tracking and reads 0 when absent.
    /// </summary>
    private int? __pbn__Name;

    [global::ProtoBuf.ProtoMember(1, Name = @"name")]
    public int Name
    {
      get { return __pbn__Name ?? default(int); }
      set { __pbn__Name = value; }
    }
    public bool ShouldSerializeName() => __pbn__Name != null;
    public void ResetName() { __pbn__Name = default; }
  }

  [global::ProtoBuf.ProtoContract()]
  internal class VersionRequirement : global::ProtoBuf.IExtensible
  {
    private global::ProtoBuf.IExtension __pbn__extensionData;

    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing) {
      return global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
    }

    private int? __pbn__Version;

    /// <summary>
    /// Version and VersionFull are separate optional ints that read 0 when absent. No code in this
    /// class relates one to the other.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, Name = @"version")]
    public int Version
    {
      get { return __pbn__Version ?? default(int); }
      set { __pbn__Version = value; }
    }
    public bool ShouldSerializeVersion() => __pbn__Version != null;
    public void ResetVersion() { __pbn__Version = default; }

    private int? __pbn__VersionFull;

    [global::ProtoBuf.ProtoMember(2, Name = @"version_full")]
    public int VersionFull
    {
      get { return __pbn__VersionFull ?? default(int); }
      set { __pbn__VersionFull = value; }
    }
    public bool ShouldSerializeVersionFull() => __pbn__VersionFull != null;
    public void ResetVersionFull() { __pbn__VersionFull = default; }

    private Level? __pbn__level;

    /// <summary>
    /// No Name is given, so the member name "level" serves as the schema field name. The default is
    /// Error (1), not the enum's zero value Warning.
    /// </summary>
    [global::ProtoBuf.ProtoMember(3)]
    [global::System.ComponentModel.DefaultValue(Level.Error)]
    public Level level
    {
      // Example: a fresh object reads Error with ShouldSerializelevel false. A stream that
      // explicitly carries 0 yields Warning with ShouldSerializelevel true.
      get { return __pbn__level ?? Level.Error; }
      set { __pbn__level = value; }
    }
    public bool ShouldSerializelevel() => __pbn__level != null;
    public void Resetlevel() { __pbn__level = default; }

    private int? __pbn__ErrorCode;

    /// <summary>
    /// ErrorCode (tag 4) and Message (tag 5) are plain optional ints that read 0 when absent.
    /// </summary>
    [global::ProtoBuf.ProtoMember(4, Name = @"error_code")]
    public int ErrorCode
    {
      get { return __pbn__ErrorCode ?? default(int); }
      set { __pbn__ErrorCode = value; }
    }
    public bool ShouldSerializeErrorCode() => __pbn__ErrorCode != null;
    public void ResetErrorCode() { __pbn__ErrorCode = default; }

    private int? __pbn__Message;

    [global::ProtoBuf.ProtoMember(5, Name = @"message")]
    public int Message
    {
      get { return __pbn__Message ?? default(int); }
      set { __pbn__Message = value; }
    }
    public bool ShouldSerializeMessage() => __pbn__Message != null;
    public void ResetMessage() { __pbn__Message = default; }

    private VersionKind? __pbn__version_kind;

    /// <summary>
    /// The default here is LanguageVersion, which is the enum's zero value, so unlike level an
    /// absent field and an explicit 0 read the same.
    /// </summary>
    [global::ProtoBuf.ProtoMember(6)]
    [global::System.ComponentModel.DefaultValue(VersionKind.LanguageVersion)]
    public VersionKind version_kind
    {
      get { return __pbn__version_kind ?? VersionKind.LanguageVersion; }
      set { __pbn__version_kind = value; }
    }
    public bool ShouldSerializeversion_kind() => __pbn__version_kind != null;
    public void Resetversion_kind() { __pbn__version_kind = default; }

    /// <summary>
    /// The enum numbers are what go on the wire. The ProtoEnum names only label the members in the
    /// schema, so renumbering a member changes how stored data is decoded.
    /// </summary>
    [global::ProtoBuf.ProtoContract()]
    public enum Level
    {
      [global::ProtoBuf.ProtoEnum(Name = @"WARNING")]
      Warning = 0,
      [global::ProtoBuf.ProtoEnum(Name = @"ERROR")]
      Error = 1,
      [global::ProtoBuf.ProtoEnum(Name = @"HIDDEN")]
      Hidden = 2,
    }

    [global::ProtoBuf.ProtoContract()]
    public enum VersionKind
    {
      [global::ProtoBuf.ProtoEnum(Name = @"LANGUAGE_VERSION")]
      LanguageVersion = 0,
      [global::ProtoBuf.ProtoEnum(Name = @"COMPILER_VERSION")]
      CompilerVersion = 1,
      [global::ProtoBuf.ProtoEnum(Name = @"API_VERSION")]
      ApiVersion = 2,
    }
  }

  [global::ProtoBuf.ProtoContract()]
  internal class VersionRequirementTable : global::ProtoBuf.IExtensible
  {
    private global::ProtoBuf.IExtension __pbn__extensionData;

    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing) {
      return global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
    }

    /// <summary>
    /// Repeated tag 1 of VersionRequirement messages, starting empty and filled in stream order.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, Name = @"requirement")]
    public System.Collections.Generic.List<global::org.jetbrains.kotlin.metadata.jvm.VersionRequirement> Requirements { get; set; } = new System.Collections.Generic.List<global::org.jetbrains.kotlin.metadata.jvm.VersionRequirement>();
  }

  [global::ProtoBuf.ProtoContract()]
  internal class PackageFragment : global::ProtoBuf.IExtensible
  {
    private global::ProtoBuf.IExtension __pbn__extensionData;

    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing) {
      return global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
    }

    /// <summary>
    /// Classes are declared first but carry tag 4, while Strings, QualifiedNames and Package use
    /// tags 1 to 3. Those three are references that stay null when absent.
    /// </summary>
    [global::ProtoBuf.ProtoMember(4, Name = @"class")]
    public System.Collections.Generic.List<global::org.jetbrains.kotlin.metadata.jvm.Class> Classes { get; set; } = new System.Collections.Generic.List<global::org.jetbrains.kotlin.metadata.jvm.Class>();
    [global::ProtoBuf.ProtoMember(1, Name = @"strings")]
    public global::org.jetbrains.kotlin.metadata.jvm.StringTable Strings { get; set; }
    [global::ProtoBuf.ProtoMember(2, Name = @"qualified_names")]
    public global::org.jetbrains.kotlin.metadata.jvm.QualifiedNameTable QualifiedNames { get; set; }
    [global::ProtoBuf.ProtoMember(3, Name = @"package")]
    public global::org.jetbrains.kotlin.metadata.jvm.Package Package { get; set; }
  }

  [global::ProtoBuf.ProtoContract()]
  internal class Contract : global::ProtoBuf.IExtensible
  {
    private global::ProtoBuf.IExtension __pbn__extensionData;

    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing) {
      return global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
    }

    /// <summary>
    /// The only declared field, repeated at tag 1. An empty list means the contract carried no
    /// effects.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, Name = @"effect")]
    public System.Collections.Generic.List<global::org.jetbrains.kotlin.metadata.jvm.Effect> Effects { get; set; } = new System.Collections.Generic.List<global::org.jetbrains.kotlin.metadata.jvm.Effect>();
  }

  [global::ProtoBuf.ProtoContract()]
  internal class Effect : global::ProtoBuf.IExtensible
  {
    private global::ProtoBuf.IExtension __pbn__extensionData;

    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing) {
      return global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
    }

    /// <summary>
    /// Repeated tag 2 of Expression messages. Expression declares no members, so their content
    /// passes through as extension data.
    /// </summary>
    [global::ProtoBuf.ProtoMember(2, Name = @"effect_constructor_argument")]
    public System.Collections.Generic.List<global::org.jetbrains.kotlin.metadata.jvm.Expression> EffectConstructorArguments { get; set; } = new System.Collections.Generic.List<global::org.jetbrains.kotlin.metadata.jvm.Expression>();
    /// <summary>
    /// Null until set or read. The getter then yields ReturnsConstant, the enum's zero value.
    /// </summary>
    private Effect.EffectType? __pbn__effect_type;

    [global::ProtoBuf.ProtoMember(1)]
    [global::System.ComponentModel.DefaultValue(Effect.EffectType.ReturnsConstant)]
    public global::org.jetbrains.kotlin.metadata.jvm.Effect.EffectType effect_type
    {
      get { return __pbn__effect_type ?? Effect.EffectType.ReturnsConstant; }
      set { __pbn__effect_type = value; }
    }
    public bool ShouldSerializeeffect_type() => __pbn__effect_type != null;
    public void Reseteffect_type() { __pbn__effect_type = default; }

    /// <summary>
    /// A single Expression at tag 3, null when absent.
    /// </summary>
    [global::ProtoBuf.ProtoMember(3, Name = @"conclusion_of_conditional_effect")]
    public global::org.jetbrains.kotlin.metadata.jvm.Expression ConclusionOfConditionalEffect { get; set; }
    private Effect.InvocationKind? __pbn__Kind;

    /// <summary>
    /// Tag 4 defaults to AtMostOnce, the zero value, so an absent kind and an explicit AtMostOnce
    /// read alike; only ShouldSerializeKind separates them.
    /// </summary>
    [global::ProtoBuf.ProtoMember(4, Name = @"kind")]
    [global::System.ComponentModel.DefaultValue(Effect.InvocationKind.AtMostOnce)]
    public global::org.jetbrains.kotlin.metadata.jvm.Effect.InvocationKind Kind
    {
      get { return __pbn__Kind ?? Effect.InvocationKind.AtMostOnce; }
      set { __pbn__Kind = value; }
    }
    public bool ShouldSerializeKind() => __pbn__Kind != null;
    public void ResetKind() { __pbn__Kind = default; }

    /// <summary>
    /// Wire values 0 to 2. Keep the numbers stable, because stored messages hold the numbers, not
    /// the names.
    /// </summary>
    [global::ProtoBuf.ProtoContract()]
    public enum EffectType
    {
      [global::ProtoBuf.ProtoEnum(Name = @"RETURNS_CONSTANT")]
      ReturnsConstant = 0,
      [global::ProtoBuf.ProtoEnum(Name = @"CALLS")]
      Calls = 1,
      [global::ProtoBuf.ProtoEnum(Name = @"RETURNS_NOT_NULL")]
      ReturnsNotNull = 2,
    }

    [global::ProtoBuf.ProtoContract()]
    public enum InvocationKind
    {
      [global::ProtoBuf.ProtoEnum(Name = @"AT_MOST_ONCE")]
      AtMostOnce = 0,
      [global::ProtoBuf.ProtoEnum(Name = @"EXACTLY_ONCE")]
      ExactlyOnce = 1,
      [global::ProtoBuf.ProtoEnum(Name = @"AT_LEAST_ONCE")]
      AtLeastOnce = 2,
    }
  }

  /// <summary>
  /// Declares no members, so every field of a decoded Type lands in the extension object and is
  /// written back when the object is serialized. Nothing in this class exposes those fields
  /// directly.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  internal class Type : global::ProtoBuf.IExtensible
  {
    private global::ProtoBuf.IExtension __pbn__extensionData;

    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing) {
      return global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
    }
  }

  /// <summary>
  /// Like Type, it has no declared members, so its content travels only as extension data.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  internal class TypeParameter : global::ProtoBuf.IExtensible
  {
    private global::ProtoBuf.IExtension __pbn__extensionData;

    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing) {
      return global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
    }
  }

  /// <summary>
  /// Has no declared members; its fields are reachable only through the extension object.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  internal class Annotation : global::ProtoBuf.IExtensible
  {
    private global::ProtoBuf.IExtension __pbn__extensionData;

    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing) {
      return global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
    }
  }

  /// <summary>
  /// Has no declared members. Elements of PackageFragment.Classes keep all their fields as
  /// extension data.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  internal class Class : global::ProtoBuf.IExtensible
  {
    private global::ProtoBuf.IExtension __pbn__extensionData;

    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing) {
      return global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
    }
  }

  /// <summary>
  /// Has no declared members. Expressions used as effect arguments or conclusions carry their
  /// fields only as extension data.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  internal class Expression : global::ProtoBuf.IExtensible
  {
    private global::ProtoBuf.IExtension __pbn__extensionData;

    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing) {
      return global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
    }
  }

  /// <summary>
  /// Has no declared members. PackageFragment.Package keeps its content as extension data.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  internal class Package : global::ProtoBuf.IExtensible
  {
    private global::ProtoBuf.IExtension __pbn__extensionData;

    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing) {
      return global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
    }
  }

  /// <summary>
  /// Has no declared members. The table's entries are kept, but not exposed, through the extension
  /// object.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  internal class QualifiedNameTable : global::ProtoBuf.IExtensible
  {
    private global::ProtoBuf.IExtension __pbn__extensionData;

    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing) {
      return global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
    }
  }

  /// <summary>
  /// Has no declared members. Its entries round-trip through the extension object but cannot be
  /// read through properties here.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  internal class StringTable : global::ProtoBuf.IExtensible
  {
    private global::ProtoBuf.IExtension __pbn__extensionData;

    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing) {
      return global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
    }
  }
}
