/*
 * Three acquisition states a camera reports: stopped, starting, running.
 */
namespace zalnetia {

public enum AcquisitionStatus {
  ACQUISITION_STOPPED = 0,
  ACQUISITION_STARTING = 1,
  ACQUISITION_RUNNING = 2
}

}
