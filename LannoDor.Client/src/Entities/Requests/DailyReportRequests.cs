/*
 * Request records for creating and updating weather entries and for setting a calibration ratio,
 * which may be null.
 */
using LannoDor.Client.Entities.Annotations;

namespace LannoDor.Client.Entities.Requests;

public record CreateWeatherRequest(bool IsPublished);

public record UpdateWeatherRequest(Guid Id, bool IsPublished, bool IsDeleted);

public record UpdateCalibrationRequest(decimal? CalibrationRatio, UnitType CalibrationUnitType);
