using System;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using Cyvatra.Libraries.CSharp.Abstractions;
using Cyvatra.Libraries.CSharp.Abstractions.Db;

namespace Cyvatra.Libraries.CSCharp.Db.Mongo.DataTypes;

public class BaseMongoDataType : IDataType<ObjectId>
{
    #region Consructors

    public BaseMongoDataType()
    {
        // The empty id is a placeholder for a new document that has not been stored yet.
        this.Id = MongoDB.Bson.ObjectId.Empty;
        // Both timestamps are read separately, so they can differ by a few ticks on a new
        // instance.
        this.CreatedAt = DateTime.UtcNow;
        this.UpdatedAt = DateTime.UtcNow;
        this.Deleted = false;
        this.DeletedAt = null;
    }

    #endregion

    /// <summary>
    /// LLave del documento
    /// </summary>
    [BsonId]
    public ObjectId Id { get; set; }

    /// <summary>
    /// Fecha de creación del registro
    /// </summary>
    public DateTime CreatedAt
    {
        get => createAtSource;
        // The setter only relabels the kind as UTC without converting the time, so a local value
        // keeps its clock time and loses its offset.
        set => createAtSource = DateTime.SpecifyKind(value, DateTimeKind.Utc);
    }

    /// <summary>
    /// Última fecha de actualización del registro
    /// </summary>
    public DateTime UpdatedAt
    {
        get => updatedAtSource;
        set => updatedAtSource = DateTime.SpecifyKind(value, DateTimeKind.Utc);
    }

    /// <summary>
    /// Estatus de eliminación del registro.
    /// </summary>
    public bool Deleted { get; set; }

    /// <summary>
    /// Fecha de eliminación del registro.
    /// </summary>
    [BsonRepresentation(MongoDB.Bson.BsonType.String)]
    public DateTimeOffset? DeletedAt { get; set; }

    /// <summary>
    /// Shallow clone of object
    /// </summary>
    /// <returns></returns>
    public object Clone()
    {
        // Despite the method name, the clone is memberwise, so reference-type members stay shared
        // with the copy.
        return this.DeepClone();
    }

    /// <summary>
    /// Memberwise clone of object
    /// </summary>
    /// <returns></returns>
    protected virtual BaseMongoDataType DeepClone()
    {
        return (BaseMongoDataType)this.MemberwiseClone();
    }

    /// <inheritdoc />
    public void UpdateData(IDataType update) {}
    
    #region PRIVATE PROPERTIES

    private DateTime createAtSource;

    private DateTime updatedAtSource;

    #endregion
}
