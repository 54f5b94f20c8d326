/*
 * Defines one protobuf message type: optional string and integer fields, four repeated string
 * lists, one nested AndroidCheckinProto message, and a store for unrecognized fields. Presence is
 * tracked in two ways. A string field counts as set when its backing field is non-null, and a
 * numeric field counts as set when its bit in _hasBits0 is on. Serialization goes through WriteTo
 * into InternalWriteTo, which must emit exactly the byte count CalculateSize reports. Parsing
 * enters through Parser or MergeFrom(CodedInputStream) and dispatches on tags in
 * InternalMergeFrom. Clone, Equals, GetHashCode, both MergeFrom overloads and the writer all walk
 * the same field list, so a new field has to be added to each of them.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace CheckinProto {

  #region Messages
  /// <summary>
  /// Implements IMessage for the stream-based API and IBufferMessage so the protobuf runtime can
  /// call the ref-based InternalWriteTo and InternalMergeFrom hooks below.
  /// </summary>
  public sealed class AndroidCheckinRequest : pb::IMessage<AndroidCheckinRequest>, pb::IBufferMessage
  {
      /// <summary>
      /// Holds fields read from input whose tags this message does not handle. It stays null until
      /// the first such field arrives, and it is written back on output and counted in Equals,
      /// GetHashCode and CalculateSize.
      /// </summary>
      private pb::UnknownFieldSet _unknownFields;
      /// <summary>
      /// Holds the presence bits for the six numeric fields: 1 Id, 2 LoggingId, 4 SecurityToken, 8
      /// Version, 16 Fragment, 32 UserSerialNumber. For example, setting Id and Version gives 1|8 =
      /// 9, and ClearId then leaves 9 &amp; ~1 = 8.
      /// </summary>
      private int _hasBits0;

    /// <summary>
    /// The shared parser's factory creates a fresh empty instance for each parse, which is then
    /// filled through the merge path.
    /// </summary>
    private static readonly pb::MessageParser<AndroidCheckinRequest> _parser = new pb::MessageParser<AndroidCheckinRequest>(() => new AndroidCheckinRequest());
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<AndroidCheckinRequest> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pbr::MessageDescriptor Descriptor {
      // Takes entry index 1 from the message types of the file-level descriptor, so this index
      // must match the message's position in that descriptor.
      get { return global::CheckinProto.CheckinReflection.Descriptor.MessageTypes[1]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public AndroidCheckinRequest() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public AndroidCheckinRequest(AndroidCheckinRequest other) : this() {
      // Copying the presence bits together with the raw numeric values keeps cleared fields
      // cleared in the copy, even though their old values stay in the backing fields.
      _hasBits0 = other._hasBits0;
      // Strings are immutable, so sharing the reference gives the copy an independent value.
      imei_ = other.imei_;
      meid_ = other.meid_;
      // Each repeated list is cloned, so adding to or removing from the copy does not change the
      // source.
      macAddr_ = other.macAddr_.Clone();
      macAddrType_ = other.macAddrType_.Clone();
      serialNumber_ = other.serialNumber_;
      esn_ = other.esn_;
      id_ = other.id_;
      loggingId_ = other.loggingId_;
      digest_ = other.digest_;
      locale_ = other.locale_;
      // The nested message is deep-copied through its own Clone and stays null when the source has
      // none, because null is how this field's absence is recorded.
      checkin_ = other.checkin_ != null ? other.checkin_.Clone() : null;
      desiredBuild_ = other.desiredBuild_;
      marketCheckin_ = other.marketCheckin_;
      accountCookie_ = other.accountCookie_.Clone();
      timeZone_ = other.timeZone_;
      securityToken_ = other.securityToken_;
      version_ = other.version_;
      otaCert_ = other.otaCert_.Clone();
      fragment_ = other.fragment_;
      userName_ = other.userName_;
      userSerialNumber_ = other.userSerialNumber_;
      // Unknown fields are cloned too, so the copy serializes and compares the same as the source.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public AndroidCheckinRequest Clone() {
      // Returns a deep copy built by the copy constructor above.
      return new AndroidCheckinRequest(this);
    }

    /// <summary>Field number for the "imei" field.</summary>
    public const int ImeiFieldNumber = 1;
    private readonly static string ImeiDefaultValue = "";

    private string imei_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string Imei {
      // An unset field reads as the empty string, so this getter cannot tell unset from
      // set-to-empty; HasImei can. Every string field below follows the same pattern.
      get { return imei_ ?? ImeiDefaultValue; }
      set {
        // Null is rejected with an exception. ClearImei is the only way to make HasImei false
        // again.
        imei_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the imei field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool HasImei {
      get { return imei_ != null; }
    }
    /// <summary>Clears the value of the imei field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearImei() {
      imei_ = null;
    }

    /// <summary>Field number for the "meid" field.</summary>
    public const int MeidFieldNumber = 10;
    private readonly static string MeidDefaultValue = "";

    private string meid_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string Meid {
      get { return meid_ ?? MeidDefaultValue; }
      set {
        meid_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the meid field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool HasMeid {
      get { return meid_ != null; }
    }
    /// <summary>Clears the value of the meid field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearMeid() {
      meid_ = null;
    }

    /// <summary>Field number for the "mac_addr" field.</summary>
    public const int MacAddrFieldNumber = 9;
    /// <summary>
    /// The codec writes each element with tag 74, which is field 9 times 8 plus wire type 2
    /// (length-delimited): 9*8+2 = 74.
    /// </summary>
    private static readonly pb::FieldCodec<string> _repeated_macAddr_codec
        = pb::FieldCodec.ForString(74);
    /// <summary>
    /// This list is readonly and never null. Callers, MergeFrom and the parser all mutate it in
    /// place.
    /// </summary>
    private readonly pbc::RepeatedField<string> macAddr_ = new pbc::RepeatedField<string>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public pbc::RepeatedField<string> MacAddr {
      // The property has no setter, so the list can be edited but never swapped for another
      // instance.
      get { return macAddr_; }
    }

    /// <summary>Field number for the "mac_addr_type" field.</summary>
    public const int MacAddrTypeFieldNumber = 19;
    /// <summary>
    /// Tag 154 = 19*8+2, for field 19 as a length-delimited string.
    /// </summary>
    private static readonly pb::FieldCodec<string> _repeated_macAddrType_codec
        = pb::FieldCodec.ForString(154);
    private readonly pbc::RepeatedField<string> macAddrType_ = new pbc::RepeatedField<string>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public pbc::RepeatedField<string> MacAddrType {
      get { return macAddrType_; }
    }

    /// <summary>Field number for the "serial_number" field.</summary>
    public const int SerialNumberFieldNumber = 16;
    private readonly static string SerialNumberDefaultValue = "";

    private string serialNumber_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string SerialNumber {
      get { return serialNumber_ ?? SerialNumberDefaultValue; }
      set {
        serialNumber_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the serial_number field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool HasSerialNumber {
      get { return serialNumber_ != null; }
    }
    /// <summary>Clears the value of the serial_number field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearSerialNumber() {
      serialNumber_ = null;
    }

    /// <summary>Field number for the "esn" field.</summary>
    public const int EsnFieldNumber = 17;
    private readonly static string EsnDefaultValue = "";

    private string esn_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string Esn {
      get { return esn_ ?? EsnDefaultValue; }
      set {
        esn_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the esn field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool HasEsn {
      get { return esn_ != null; }
    }
    /// <summary>Clears the value of the esn field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearEsn() {
      esn_ = null;
    }

    /// <summary>Field number for the "id" field.</summary>
    public const int IdFieldNumber = 2;
    private readonly static long IdDefaultValue = 0L;

    private long id_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public long Id {
      // Returns the stored value only while bit 1 is set. After ClearId the old number stays in
      // id_, but 0 is returned.
      get { if ((_hasBits0 & 1) != 0) { return id_; } else { return IdDefaultValue; } }
      set {
        // Setting any value, including 0, marks the field present, so it will be serialized.
        _hasBits0 |= 1;
        id_ = value;
      }
    }
    /// <summary>Gets whether the id field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool HasId {
      get { return (_hasBits0 & 1) != 0; }
    }
    /// <summary>Clears the value of the id field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearId() {
      // Only the presence bit is cleared; id_ keeps its last value until the next set.
      _hasBits0 &= ~1;
    }

    /// <summary>Field number for the "logging_id" field.</summary>
    public const int LoggingIdFieldNumber = 7;
    private readonly static long LoggingIdDefaultValue = 0L;

    private long loggingId_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public long LoggingId {
      get { if ((_hasBits0 & 2) != 0) { return loggingId_; } else { return LoggingIdDefaultValue; } }
      set {
        _hasBits0 |= 2;
        loggingId_ = value;
      }
    }
    /// <summary>Gets whether the logging_id field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool HasLoggingId {
      get { return (_hasBits0 & 2) != 0; }
    }
    /// <summary>Clears the value of the logging_id field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearLoggingId() {
      _hasBits0 &= ~2;
    }

    /// <summary>Field number for the "digest" field.</summary>
    public const int DigestFieldNumber = 3;
    private readonly static string DigestDefaultValue = "";

    private string digest_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string Digest {
      get { return digest_ ?? DigestDefaultValue; }
      set {
        digest_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the digest field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool HasDigest {
      get { return digest_ != null; }
    }
    /// <summary>Clears the value of the digest field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearDigest() {
      digest_ = null;
    }

    /// <summary>Field number for the "locale" field.</summary>
    public const int LocaleFieldNumber = 6;
    private readonly static string LocaleDefaultValue = "";

    private string locale_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string Locale {
      get { return locale_ ?? LocaleDefaultValue; }
      set {
        locale_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the locale field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool HasLocale {
      get { return locale_ != null; }
    }
    /// <summary>Clears the value of the locale field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearLocale() {
      locale_ = null;
    }

    /// <summary>Field number for the "checkin" field.</summary>
    public const int CheckinFieldNumber = 4;
    /// <summary>
    /// This message-typed field has no default object: null means absent, and presence is tested by
    /// null checks throughout.
    /// </summary>
    private global::CheckinProto.AndroidCheckinProto checkin_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::CheckinProto.AndroidCheckinProto Checkin {
      // Unlike the string getters, this returns null when the field is unset, so callers must
      // check before use.
      get { return checkin_; }
      set {
        checkin_ = value;
      }
    }

    /// <summary>Field number for the "desired_build" field.</summary>
    public const int DesiredBuildFieldNumber = 5;
    private readonly static string DesiredBuildDefaultValue = "";

    private string desiredBuild_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string DesiredBuild {
      get { return desiredBuild_ ?? DesiredBuildDefaultValue; }
      set {
        desiredBuild_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the desired_build field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool HasDesiredBuild {
      get { return desiredBuild_ != null; }
    }
    /// <summary>Clears the value of the desired_build field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearDesiredBuild() {
      desiredBuild_ = null;
    }

    /// <summary>Field number for the "market_checkin" field.</summary>
    public const int MarketCheckinFieldNumber = 8;
    private readonly static string MarketCheckinDefaultValue = "";

    private string marketCheckin_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string MarketCheckin {
      get { return marketCheckin_ ?? MarketCheckinDefaultValue; }
      set {
        marketCheckin_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the market_checkin field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool HasMarketCheckin {
      get { return marketCheckin_ != null; }
    }
    /// <summary>Clears the value of the market_checkin field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearMarketCheckin() {
      marketCheckin_ = null;
    }

    /// <summary>Field number for the "account_cookie" field.</summary>
    public const int AccountCookieFieldNumber = 11;
    private static readonly pb::FieldCodec<string> _repeated_accountCookie_codec
        = pb::FieldCodec.ForString(90);
    private readonly pbc::RepeatedField<string> accountCookie_ = new pbc::RepeatedField<string>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public pbc::RepeatedField<string> AccountCookie {
      get { return accountCookie_; }
    }

    /// <summary>Field number for the "time_zone" field.</summary>
    public const int TimeZoneFieldNumber = 12;
    private readonly static string TimeZoneDefaultValue = "";

    private string timeZone_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string TimeZone {
      get { return timeZone_ ?? TimeZoneDefaultValue; }
      set {
        timeZone_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the time_zone field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool HasTimeZone {
      get { return timeZone_ != null; }
    }
    /// <summary>Clears the value of the time_zone field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearTimeZone() {
      timeZone_ = null;
    }

    /// <summary>Field number for the "security_token" field.</summary>
    public const int SecurityTokenFieldNumber = 13;
    private readonly static ulong SecurityTokenDefaultValue = 0UL;

    private ulong securityToken_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public ulong SecurityToken {
      // Bit 4 tracks presence. On the wire the value is a fixed eight-byte little-endian field,
      // not a varint.
      get { if ((_hasBits0 & 4) != 0) { return securityToken_; } else { return SecurityTokenDefaultValue; } }
      set {
        _hasBits0 |= 4;
        securityToken_ = value;
      }
    }
    /// <summary>Gets whether the security_token field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool HasSecurityToken {
      get { return (_hasBits0 & 4) != 0; }
    }
    /// <summary>Clears the value of the security_token field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearSecurityToken() {
      _hasBits0 &= ~4;
    }

    /// <summary>Field number for the "version" field.</summary>
    public const int VersionFieldNumber = 14;
    private readonly static int VersionDefaultValue = 0;

    private int version_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int Version {
      // Bit 8 tracks presence; the value is written as an int32 varint.
      get { if ((_hasBits0 & 8) != 0) { return version_; } else { return VersionDefaultValue; } }
      set {
        _hasBits0 |= 8;
        version_ = value;
      }
    }
    /// <summary>Gets whether the version field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool HasVersion {
      get { return (_hasBits0 & 8) != 0; }
    }
    /// <summary>Clears the value of the version field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearVersion() {
      _hasBits0 &= ~8;
    }

    /// <summary>Field number for the "ota_cert" field.</summary>
    public const int OtaCertFieldNumber = 15;
    private static readonly pb::FieldCodec<string> _repeated_otaCert_codec
        = pb::FieldCodec.ForString(122);
    private readonly pbc::RepeatedField<string> otaCert_ = new pbc::RepeatedField<string>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public pbc::RepeatedField<string> OtaCert {
      get { return otaCert_; }
    }

    /// <summary>Field number for the "fragment" field.</summary>
    public const int FragmentFieldNumber = 20;
    private readonly static int FragmentDefaultValue = 0;

    private int fragment_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int Fragment {
      // Bit 16 tracks presence for field 20.
      get { if ((_hasBits0 & 16) != 0) { return fragment_; } else { return FragmentDefaultValue; } }
      set {
        _hasBits0 |= 16;
        fragment_ = value;
      }
    }
    /// <summary>Gets whether the fragment field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool HasFragment {
      get { return (_hasBits0 & 16) != 0; }
    }
    /// <summary>Clears the value of the fragment field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearFragment() {
      _hasBits0 &= ~16;
    }

    /// <summary>Field number for the "user_name" field.</summary>
    public const int UserNameFieldNumber = 21;
    private readonly static string UserNameDefaultValue = "";

    private string userName_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string UserName {
      get { return userName_ ?? UserNameDefaultValue; }
      set {
        userName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the user_name field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool HasUserName {
      get { return userName_ != null; }
    }
    /// <summary>Clears the value of the user_name field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearUserName() {
      userName_ = null;
    }

    /// <summary>Field number for the "user_serial_number" field.</summary>
    public const int UserSerialNumberFieldNumber = 22;
    private readonly static int UserSerialNumberDefaultValue = 0;

    private int userSerialNumber_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int UserSerialNumber {
      // Bit 32 tracks presence for field 22.
      get { if ((_hasBits0 & 32) != 0) { return userSerialNumber_; } else { return UserSerialNumberDefaultValue; } }
      set {
        _hasBits0 |= 32;
        userSerialNumber_ = value;
      }
    }
    /// <summary>Gets whether the user_serial_number field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool HasUserSerialNumber {
      get { return (_hasBits0 & 32) != 0; }
    }
    /// <summary>Clears the value of the user_serial_number field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearUserSerialNumber() {
      _hasBits0 &= ~32;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override bool Equals(object other) {
      // The as cast turns any argument that is not an AndroidCheckinRequest, including null, into
      // null, and the typed overload then returns false.
      return Equals(other as AndroidCheckinRequest);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool Equals(AndroidCheckinRequest other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      // Comparing an instance with itself returns true early, without walking the fields.
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Fields are compared through their getters, so an unset field and a field explicitly set to
      // its default (empty string or 0) compare equal.
      if (Imei != other.Imei) return false;
      if (Meid != other.Meid) return false;
      // Repeated lists compare element by element, in order.
      if(!macAddr_.Equals(other.macAddr_)) return false;
      if(!macAddrType_.Equals(other.macAddrType_)) return false;
      if (SerialNumber != other.SerialNumber) return false;
      if (Esn != other.Esn) return false;
      if (Id != other.Id) return false;
      if (LoggingId != other.LoggingId) return false;
      if (Digest != other.Digest) return false;
      if (Locale != other.Locale) return false;
      // object.Equals treats two nulls as equal and otherwise calls the nested message's own
      // Equals.
      if (!object.Equals(Checkin, other.Checkin)) return false;
      if (DesiredBuild != other.DesiredBuild) return false;
      if (MarketCheckin != other.MarketCheckin) return false;
      if(!accountCookie_.Equals(other.accountCookie_)) return false;
      if (TimeZone != other.TimeZone) return false;
      if (SecurityToken != other.SecurityToken) return false;
      if (Version != other.Version) return false;
      if(!otaCert_.Equals(other.otaCert_)) return false;
      if (Fragment != other.Fragment) return false;
      if (UserName != other.UserName) return false;
      if (UserSerialNumber != other.UserSerialNumber) return false;
      // Unknown fields also count, so a message parsed with extra unrecognized fields is not equal
      // to one without them.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override int GetHashCode() {
      // The hash starts at 1 and XORs in the hash of each contributing field. Because XOR is
      // order-independent, the order in which fields are mixed does not matter.
      int hash = 1;
      // A singular field contributes only while it is present, so an unset field leaves the hash
      // unchanged.
      if (HasImei) hash ^= Imei.GetHashCode();
      if (HasMeid) hash ^= Meid.GetHashCode();
      // Repeated lists always contribute, including when they are empty.
      hash ^= macAddr_.GetHashCode();
      hash ^= macAddrType_.GetHashCode();
      if (HasSerialNumber) hash ^= SerialNumber.GetHashCode();
      if (HasEsn) hash ^= Esn.GetHashCode();
      if (HasId) hash ^= Id.GetHashCode();
      if (HasLoggingId) hash ^= LoggingId.GetHashCode();
      if (HasDigest) hash ^= Digest.GetHashCode();
      if (HasLocale) hash ^= Locale.GetHashCode();
      // The nested message is hashed only when it is non-null.
      if (checkin_ != null) hash ^= Checkin.GetHashCode();
      if (HasDesiredBuild) hash ^= DesiredBuild.GetHashCode();
      if (HasMarketCheckin) hash ^= MarketCheckin.GetHashCode();
      hash ^= accountCookie_.GetHashCode();
      if (HasTimeZone) hash ^= TimeZone.GetHashCode();
      if (HasSecurityToken) hash ^= SecurityToken.GetHashCode();
      if (HasVersion) hash ^= Version.GetHashCode();
      hash ^= otaCert_.GetHashCode();
      if (HasFragment) hash ^= Fragment.GetHashCode();
      if (HasUserName) hash ^= UserName.GetHashCode();
      if (HasUserSerialNumber) hash ^= UserSerialNumber.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override string ToString() {
      // Renders the message as diagnostic JSON text.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void WriteTo(pb::CodedOutputStream output) {
      // Hands the message to the runtime, which calls InternalWriteTo below through the
      // IBufferMessage interface.
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Fields are written in ascending field-number order, each only when present. Each raw tag
      // is the field number times 8 plus the wire type; for example, 10 = 1*8+2 for this string.
      if (HasImei) {
        output.WriteRawTag(10);
        output.WriteString(Imei);
      }
      if (HasId) {
        // 16 = 2*8+0: a varint-encoded int64.
        output.WriteRawTag(16);
        output.WriteInt64(Id);
      }
      if (HasDigest) {
        output.WriteRawTag(26);
        output.WriteString(Digest);
      }
      if (checkin_ != null) {
        output.WriteRawTag(34);
        // 34 = 4*8+2: the nested message is written length-prefixed.
        output.WriteMessage(Checkin);
      }
      if (HasDesiredBuild) {
        output.WriteRawTag(42);
        output.WriteString(DesiredBuild);
      }
      if (HasLocale) {
        output.WriteRawTag(50);
        output.WriteString(Locale);
      }
      if (HasLoggingId) {
        output.WriteRawTag(56);
        output.WriteInt64(LoggingId);
      }
      if (HasMarketCheckin) {
        output.WriteRawTag(66);
        output.WriteString(MarketCheckin);
      }
      // Each list element is written with its own tag 74 through the codec; an empty list writes
      // nothing.
      macAddr_.WriteTo(ref output, _repeated_macAddr_codec);
      if (HasMeid) {
        output.WriteRawTag(82);
        output.WriteString(Meid);
      }
      accountCookie_.WriteTo(ref output, _repeated_accountCookie_codec);
      if (HasTimeZone) {
        output.WriteRawTag(98);
        output.WriteString(TimeZone);
      }
      if (HasSecurityToken) {
        // 105 = 13*8+1, where wire type 1 means a fixed 64-bit value.
        output.WriteRawTag(105);
        output.WriteFixed64(SecurityToken);
      }
      if (HasVersion) {
        output.WriteRawTag(112);
        output.WriteInt32(Version);
      }
      otaCert_.WriteTo(ref output, _repeated_otaCert_codec);
      if (HasSerialNumber) {
        // The tag value 16*8+2 = 130 does not fit in seven bits, so it is written as the two
        // varint bytes 130 and 1.
        output.WriteRawTag(130, 1);
        output.WriteString(SerialNumber);
      }
      if (HasEsn) {
        output.WriteRawTag(138, 1);
        output.WriteString(Esn);
      }
      macAddrType_.WriteTo(ref output, _repeated_macAddrType_codec);
      if (HasFragment) {
        // 160 = 20*8+0, written as the varint bytes 160 and 1.
        output.WriteRawTag(160, 1);
        output.WriteInt32(Fragment);
      }
      if (HasUserName) {
        output.WriteRawTag(170, 1);
        output.WriteString(UserName);
      }
      if (HasUserSerialNumber) {
        output.WriteRawTag(176, 1);
        output.WriteInt32(UserSerialNumber);
      }
      // Unrecognized fields seen while parsing are written after all known fields.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int CalculateSize() {
      // The runtime uses this total for length prefixes and buffer sizes, so every term must match
      // what InternalWriteTo emits for the same state.
      int size = 0;
      if (HasImei) {
        // Each term is one tag byte plus the string's length prefix and UTF-8 bytes; for Imei
        // "abc" that is 1 + 1 + 3 = 5.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Imei);
      }
      if (HasMeid) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Meid);
      }
      // The codec carries the tag, so each list's size already includes one tag byte per element.
      size += macAddr_.CalculateSize(_repeated_macAddr_codec);
      size += macAddrType_.CalculateSize(_repeated_macAddrType_codec);
      if (HasSerialNumber) {
        // Fields 16 and above cost two tag bytes, matching the 130, 1 tag written for this field.
        size += 2 + pb::CodedOutputStream.ComputeStringSize(SerialNumber);
      }
      if (HasEsn) {
        size += 2 + pb::CodedOutputStream.ComputeStringSize(Esn);
      }
      if (HasId) {
        // An int64 is a varint: small non-negative values take one byte, and negative values take
        // ten.
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(Id);
      }
      if (HasLoggingId) {
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(LoggingId);
      }
      if (HasDigest) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Digest);
      }
      if (HasLocale) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Locale);
      }
      if (checkin_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Checkin);
      }
      if (HasDesiredBuild) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(DesiredBuild);
      }
      if (HasMarketCheckin) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(MarketCheckin);
      }
      size += accountCookie_.CalculateSize(_repeated_accountCookie_codec);
      if (HasTimeZone) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(TimeZone);
      }
      if (HasSecurityToken) {
        // A fixed64 value always costs eight bytes after its one-byte tag, whatever the value.
        size += 1 + 8;
      }
      if (HasVersion) {
        // A negative int32 is sign-extended to ten bytes on the wire, and ComputeInt32Size
        // accounts for this.
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(Version);
      }
      size += otaCert_.CalculateSize(_repeated_otaCert_codec);
      if (HasFragment) {
        size += 2 + pb::CodedOutputStream.ComputeInt32Size(Fragment);
      }
      if (HasUserName) {
        size += 2 + pb::CodedOutputStream.ComputeStringSize(UserName);
      }
      if (HasUserSerialNumber) {
        size += 2 + pb::CodedOutputStream.ComputeInt32Size(UserSerialNumber);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(AndroidCheckinRequest other) {
      // A null source is a no-op rather than an error.
      if (other == null) {
        return;
      }
      // A set singular field in the source overwrites this instance's value; an unset one leaves
      // it alone.
      if (other.HasImei) {
        Imei = other.Imei;
      }
      if (other.HasMeid) {
        Meid = other.Meid;
      }
      // Repeated fields are appended, not replaced, so merging the same source twice duplicates
      // its entries.
      macAddr_.Add(other.macAddr_);
      macAddrType_.Add(other.macAddrType_);
      if (other.HasSerialNumber) {
        SerialNumber = other.SerialNumber;
      }
      if (other.HasEsn) {
        Esn = other.Esn;
      }
      if (other.HasId) {
        Id = other.Id;
      }
      if (other.HasLoggingId) {
        LoggingId = other.LoggingId;
      }
      if (other.HasDigest) {
        Digest = other.Digest;
      }
      if (other.HasLocale) {
        Locale = other.Locale;
      }
      // The nested message is merged field by field into the existing instance, after creating an
      // empty one if needed, rather than being replaced.
      if (other.checkin_ != null) {
        if (checkin_ == null) {
          Checkin = new global::CheckinProto.AndroidCheckinProto();
        }
        Checkin.MergeFrom(other.Checkin);
      }
      if (other.HasDesiredBuild) {
        DesiredBuild = other.DesiredBuild;
      }
      if (other.HasMarketCheckin) {
        MarketCheckin = other.MarketCheckin;
      }
      accountCookie_.Add(other.accountCookie_);
      if (other.HasTimeZone) {
        TimeZone = other.TimeZone;
      }
      if (other.HasSecurityToken) {
        SecurityToken = other.SecurityToken;
      }
      if (other.HasVersion) {
        Version = other.Version;
      }
      otaCert_.Add(other.otaCert_);
      if (other.HasFragment) {
        Fragment = other.Fragment;
      }
      if (other.HasUserName) {
        UserName = other.UserName;
      }
      if (other.HasUserSerialNumber) {
        UserSerialNumber = other.UserSerialNumber;
      }
      // Unknown fields from both sides are combined.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(pb::CodedInputStream input) {
      // This is the runtime entry point and calls InternalMergeFrom through IBufferMessage.
      // Existing contents are kept and merged into, not reset.
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // Reads tags until ReadTag returns 0, which marks the end of the input or of the enclosing
      // length-limited message.
      while ((tag = input.ReadTag()) != 0)
      switch(tag) {
          default:
            // Any tag not listed below, including a known field number arriving with another wire
            // type, is kept in _unknownFields instead of being dropped.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // If a singular string appears more than once, each read overwrites the previous one,
            // so the last value on the wire wins.
            Imei = input.ReadString();
            break;
          }
          case 16: {
            Id = input.ReadInt64();
            break;
          }
          case 26: {
            Digest = input.ReadString();
            break;
          }
          case 34: {
            // Several occurrences of field 4 merge into the same nested instance instead of
            // replacing it.
            if (checkin_ == null) {
              Checkin = new global::CheckinProto.AndroidCheckinProto();
            }
            input.ReadMessage(Checkin);
            break;
          }
          case 42: {
            DesiredBuild = input.ReadString();
            break;
          }
          case 50: {
            Locale = input.ReadString();
            break;
          }
          case 56: {
            LoggingId = input.ReadInt64();
            break;
          }
          case 66: {
            MarketCheckin = input.ReadString();
            break;
          }
          case 74: {
            // Each occurrence of tag 74 appends one element, so repeated entries accumulate in
            // wire order.
            macAddr_.AddEntriesFrom(ref input, _repeated_macAddr_codec);
            break;
          }
          case 82: {
            Meid = input.ReadString();
            break;
          }
          case 90: {
            accountCookie_.AddEntriesFrom(ref input, _repeated_accountCookie_codec);
            break;
          }
          case 98: {
            TimeZone = input.ReadString();
            break;
          }
          case 105: {
            // Reads the eight fixed bytes announced by tag 105.
            SecurityToken = input.ReadFixed64();
            break;
          }
          case 112: {
            Version = input.ReadInt32();
            break;
          }
          case 122: {
            otaCert_.AddEntriesFrom(ref input, _repeated_otaCert_codec);
            break;
          }
          // ReadTag returns the decoded varint, so the two-byte tag 130, 1 arrives here as the
          // single value 130.
          case 130: {
            SerialNumber = input.ReadString();
            break;
          }
          case 138: {
            Esn = input.ReadString();
            break;
          }
          case 154: {
            macAddrType_.AddEntriesFrom(ref input, _repeated_macAddrType_codec);
            break;
          }
          case 160: {
            Fragment = input.ReadInt32();
            break;
          }
          case 170: {
            UserName = input.ReadString();
            break;
          }
          case 176: {
            // 176 = 22*8+0: a varint-encoded int32.
            UserSerialNumber = input.ReadInt32();
            break;
          }
        }
    }

  }

  #endregion

}

#endregion Designer generated code
