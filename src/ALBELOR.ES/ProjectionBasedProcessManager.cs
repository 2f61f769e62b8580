/*
 * Declares an empty abstract base class with no members or behavior.
 */
using ALBELOR.MQ;

namespace ALBELOR.ES;

public abstract class ProjectionBasedProcessManager
{
}
