/*
 * Holds parts of an HTTP response as raw byte arrays (body, status code and several headers) plus
 * one proxy-authorization flag, each exposed through a plain get/set property with no parsing or
 * validation.
 */
using System.Xml.Serialization;

internal class HttpResponseInfo
{
    /// <summary>
    /// Each setter stores the caller's array reference, so changing that array afterwards also
    /// changes what the getter returns.
    /// </summary>
    private byte[] _mResponseBody;
    private byte[] _mStatusCode;
    private byte[] _mAcceptRanges;
    private byte[] _mCacheControl;
    private byte[] _mETag;
    private byte[] _mDate;
    private byte[] _mExpires;
    private byte[] _mLocation;
    /// <summary>
    /// This flag defaults to false until it is set.
    /// </summary>
    private bool _mNeedProxyAuthorization;
    public byte[] ResponseBody
    {
        get { return this._mResponseBody; }
        set { this._mResponseBody = value; }
    }
    public byte[] StatusCode
    {
        get { return this._mStatusCode; }
        set { this._mStatusCode = value; }
    }
    public byte[] AcceptRanges
    {
        get { return this._mAcceptRanges; }
        set { this._mAcceptRanges = value; }
    }
    public byte[] CacheControl
    {
        get { return this._mCacheControl; }
        set { this._mCacheControl = value; }
    }
    public byte[] ETag
    {
        get { return this._mETag; }
        set { this._mETag = value; }
    }
    public byte[] Date
    {
        get { return this._mDate; }
        set { this._mDate = value; }
    }
    public byte[] Expires
    {
        get { return this._mExpires; }
        set { this._mExpires = value; }
    }
    public byte[] Location
    {
        get { return this._mLocation; }
        set { this._mLocation = value; }
    }
    public bool NeedProxyAuthorization
    {
        get { return this._mNeedProxyAuthorization; }
        set { this._mNeedProxyAuthorization = value; }
    }

}
