// Stand-in for the native bike physics library: wheels, bike frame and rider as point masses on the track's height map.
#include <math.h>
#include <stdio.h>
#include <stdlib.h>

/* Units follow Track.LoadFile: a height map column is 1.8 wide, a height step 0.025 high. */
#define COLW 1.8
#define ROWH 0.025
#define NP 16            /* particles; the position buffer holds x, y, z of each: 48 floats */
#define NB 5             /* particles 0..4 are the bike, 5..15 the rider */
#define WHEEL_R 0.36
#define WHEELBASE 1.45
#define GRAVITY 12.0
#define SUBSTEP (1.0 / 600.0)
#define ITERS 6
#define GROUND_K 20000.0  /* contact spring per unit of penetration */
#define MU 1.2            /* friction against the ground */
#define WHEEL_I 0.9       /* wheel spin inertia */
#define ENGINE_T 260.0    /* rear wheel torque */
#define BRAKE_T 420.0
#define LEAN_F 420.0      /* force pair that turns the bike when leaning */
#define VMAX 20.0         /* engine top speed at the rear tyre */
#define BIKE_MASS 100.0

/* Particles: 0 rear wheel, 1 front wheel, 2 swingarm pivot, 3 steering head, 4 seat,
   5 hip, 6 shoulder, 7 head, 8 right elbow, 9 right hand, 10 right knee, 11 right foot,
   12 left elbow, 13 left hand, 14 left knee, 15 left foot.
   Rest pose in bike coordinates: x along the axle line from the rear wheel forward, y across it. */
static const double pose[NP][2] = {
	{0, 0}, {WHEELBASE, 0}, {0.55, 0.30}, {1.15, 0.78}, {0.40, 0.72},
	{0.50, 0.98}, {0.78, 1.50}, {0.88, 1.80},
	{1.00, 1.18}, {1.15, 0.95}, {0.95, 0.88}, {0.70, 0.38},
	{0.98, 1.16}, {1.15, 0.95}, {0.93, 0.86}, {0.70, 0.38}
};
static const double mass[NP] = { 12, 12, 30, 23, 23, 20, 20, 6, 3, 2, 5, 4, 3, 2, 5, 4 };
static const double radius[NP] = { WHEEL_R, WHEEL_R, 0.1, 0.1, 0.1, 0.12, 0.12, 0.17, 0.07, 0.07, 0.07, 0.07, 0.07, 0.07, 0.07, 0.07 };
/* Bones of the rider, held only after a crash, when the rider falls off as a ragdoll. */
static const int bones[][2] = { {5, 6}, {6, 7}, {5, 7}, {6, 8}, {8, 9}, {5, 10}, {10, 11}, {6, 12}, {12, 13}, {5, 14}, {14, 15} };
#define NBONES (int)(sizeof(bones) / sizeof(bones[0]))

typedef struct
{
	int n;
	double *h;
} Track;

typedef struct
{
	Track *track;
	double z, p[NP][2], v[NP][2], rest[NP][NP];
	double spin[2], pen[2], stress[2];
	double torque, vmax, lean, leanY, damp;
	double rocketTime, rocketF0, rocketT0, rocketF1, rocketT1;
	double gateX;
	int easy, crashed, finished, held, riderHit, torsoHit;
} Bike;

static double SurfaceAt(const Track *t, double x)
{
	int i = (int)floor(x / COLW);
	if (i < 0) i = 0;
	if (i > t->n - 2) i = t->n - 2;
	double f = x / COLW - i;
	return t->h[i] + (t->h[i + 1] - t->h[i]) * f;
}

/* Depth of a circle in the ground polyline (negative when clear) and the direction pushing it out. */
static double Ground(const Track *t, double x, double y, double r, double *nx, double *ny)
{
	int i = (int)floor(x / COLW);
	if (i < 0) i = 0;
	if (i > t->n - 2) i = t->n - 2;
	double dx = COLW, dy = t->h[i + 1] - t->h[i], len = sqrt(dx * dx + dy * dy);
	double sx = -dy / len, sy = dx / len, side = (x - i * COLW) * sx + (y - t->h[i]) * sy;
	if (side < 0)
	{
		/* below the surface at its own column: push out across that segment */
		*nx = sx;
		*ny = sy;
		return r - side;
	}
	double best = -1e30;
	int a = (int)floor((x - r) / COLW) - 1, b = (int)floor((x + r) / COLW) + 1;
	if (a < 0) a = 0;
	if (b > t->n - 2) b = t->n - 2;
	for (i = a; i <= b; i++)
	{
		double ax = i * COLW, ay = t->h[i], ex = COLW, ey = t->h[i + 1] - ay;
		double u = ((x - ax) * ex + (y - ay) * ey) / (ex * ex + ey * ey);
		u = u < 0 ? 0 : (u > 1 ? 1 : u);
		double qx = x - (ax + u * ex), qy = y - (ay + u * ey), d = sqrt(qx * qx + qy * qy);
		if (r - d > best)
		{
			best = r - d;
			*nx = d > 1e-9 ? qx / d : sx;
			*ny = d > 1e-9 ? qy / d : sy;
		}
	}
	return best;
}

/* Puts the rider particles on the bike in the riding pose, moved by the lean. */
static void PoseRider(Bike *b, double h)
{
	double ux = b->p[1][0] - b->p[0][0], uy = b->p[1][1] - b->p[0][1], l = sqrt(ux * ux + uy * uy);
	ux /= l;
	uy /= l;
	double lf = b->lean, la = fabs(lf), ly = 0.12 * b->leanY;
	for (int i = NB; i < NP; i++)
	{
		double lx = pose[i][0], lyy = pose[i][1];
		if (i == 5) { lx += 0.15 * lf; lyy += ly - 0.08 * la; }
		else if (i == 6 || i == 7) { lx += 0.35 * lf; lyy += ly - 0.2 * la; }
		else if (i == 8 || i == 12) { lx += 0.18 * lf; lyy += 0.5 * ly - 0.1 * la; }
		else if (i == 10 || i == 14) { lx += 0.08 * lf; lyy += 0.5 * ly; }
		double wx = b->p[0][0] + lx * ux - lyy * uy, wy = b->p[0][1] + lx * uy + lyy * ux;
		if (h > 0)
		{
			b->v[i][0] = (wx - b->p[i][0]) / h;
			b->v[i][1] = (wy - b->p[i][1]) / h;
		}
		b->p[i][0] = wx;
		b->p[i][1] = wy;
	}
}

static void Place(Bike *b, double x, double y)
{
	Track *t = b->track;
	double xr = x - WHEELBASE / 2, xf = x + WHEELBASE / 2;
	double yr = fmax(SurfaceAt(t, xr), y) + WHEEL_R + 0.02, yf = fmax(SurfaceAt(t, xf), y) + WHEEL_R + 0.02;
	double nx, ny;
	for (int k = 0; k < 4; k++)
	{
		double d = Ground(t, xr, yr, WHEEL_R, &nx, &ny);
		if (d > 0) yr += d;
		d = Ground(t, xf, yf, WHEEL_R, &nx, &ny);
		if (d > 0) yf += d;
	}
	double a = atan2(yf - yr, xf - xr), c = cos(a), s = sin(a);
	for (int i = 0; i < NP; i++)
	{
		b->p[i][0] = xr + pose[i][0] * c - pose[i][1] * s;
		b->p[i][1] = yr + pose[i][0] * s + pose[i][1] * c;
		b->v[i][0] = b->v[i][1] = 0;
	}
	b->spin[0] = b->spin[1] = b->pen[0] = b->pen[1] = b->stress[0] = b->stress[1] = 0;
	b->lean = b->leanY = b->rocketTime = b->rocketT0 = b->rocketT1 = 0;
	b->crashed = b->finished = b->riderHit = b->torsoHit = 0;
	PoseRider(b, 0);
}

void *MadSkillsPhysics_CreateTrack(int xsize, int ysize, const int *heightData)
{
	/* only the first row of the map is driven on; a map of one column is widened to two */
	Track *t = malloc(sizeof(Track));
	t->n = xsize < 2 ? 2 : xsize;
	t->h = malloc(sizeof(double) * t->n);
	for (int i = 0; i < t->n; i++)
		t->h[i] = (xsize > 0 && heightData ? heightData[i < xsize ? i : xsize - 1] : 0) * ROWH;
	(void)ysize;
	return t;
}

void *MadSkillsPhysics_CreateBike(void *track, float bikePosZ, int turboIsEnabled, int isEasyMode, int bikeClass)
{
	Bike *b = calloc(1, sizeof(Bike));
	b->track = track;
	b->z = bikePosZ;
	b->easy = isEasyMode;
	/* each class is a little stronger and faster; turbo adds a sixth on top */
	b->torque = ENGINE_T * (1 + 0.05 * bikeClass) * (turboIsEnabled ? 1.15 : 1);
	b->vmax = VMAX * (1 + 0.03 * bikeClass) * (turboIsEnabled ? 1.15 : 1);
	b->damp = 1;
	for (int i = 0; i < NP; i++)
		for (int j = 0; j < NP; j++)
			b->rest[i][j] = hypot(pose[i][0] - pose[j][0], pose[i][1] - pose[j][1]);
	Place(b, 23 * COLW, -1e9);
	return b;
}

void MadSkillsPhysics_ResetBike(void *bike, float x, float y, int atStart, float startGatePosX)
{
	Bike *b = bike;
	/* at the start with a gate ahead, the front tyre rests against the gate */
	b->gateX = atStart && startGatePosX > x ? startGatePosX : 0;
	Place(b, b->gateX > 0 ? b->gateX - WHEEL_R - WHEELBASE / 2 : x, y);
	b->held = atStart;
}

static void Project(Bike *b, int i, int j, double rest)
{
	double dx = b->p[j][0] - b->p[i][0], dy = b->p[j][1] - b->p[i][1], d = sqrt(dx * dx + dy * dy);
	if (d < 1e-9) return;
	double wi = 1 / mass[i], wj = 1 / mass[j], k = (d - rest) / (d * (wi + wj));
	b->p[i][0] += dx * k * wi;
	b->p[i][1] += dy * k * wi;
	b->p[j][0] -= dx * k * wj;
	b->p[j][1] -= dy * k * wj;
}

static void SubStep(Bike *b, double h, double leanX, int throttle, int brake)
{
	Track *t = b->track;
	int n = b->crashed ? NP : NB;
	double f[NP][2] = { { 0 } }, normal[NP] = { 0 }, cn[NP][2];
	double ux = b->p[1][0] - b->p[0][0], uy = b->p[1][1] - b->p[0][1], l = sqrt(ux * ux + uy * uy);
	ux /= l;
	uy /= l;
	for (int i = 0; i < n; i++)
		f[i][1] = -GRAVITY * mass[i];
	/* rocket: a strong push first, then a weaker boost, along the bike */
	if (b->rocketTime < b->rocketT0 + b->rocketT1)
	{
		double F = b->rocketTime < b->rocketT0 ? b->rocketF0 : b->rocketF1;
		for (int i = 0; i < NB; i++)
		{
			f[i][0] += F * ux * mass[i] / BIKE_MASS;
			f[i][1] += F * uy * mass[i] / BIKE_MASS;
		}
		b->rocketTime += h;
	}
	/* leaning forward (positive) pushes the front down and the rear up */
	if (!b->crashed)
	{
		f[1][0] += uy * leanX * LEAN_F;
		f[1][1] -= ux * leanX * LEAN_F;
		f[0][0] -= uy * leanX * LEAN_F;
		f[0][1] += ux * leanX * LEAN_F;
	}
	/* ground contact: a stiff damped spring along the push-out direction */
	for (int i = 0; i < n; i++)
	{
		double d = Ground(t, b->p[i][0], b->p[i][1], radius[i], &cn[i][0], &cn[i][1]);
		if (i < 2) b->pen[i] = d > 0 ? d : 0;
		if (d <= 0) continue;
		double vn = b->v[i][0] * cn[i][0] + b->v[i][1] * cn[i][1];
		double fn = GROUND_K * fmin(d, 1.0) - 2 * sqrt(GROUND_K * mass[i]) * vn;
		normal[i] = fn > 0 ? fn : 0;
		f[i][0] += cn[i][0] * normal[i];
		f[i][1] += cn[i][1] * normal[i];
		if (i < 2 && normal[i] > b->stress[i]) b->stress[i] = normal[i];
		if (i >= NB) b->riderHit = 1;
		if (i == 5 || i == 6) b->torsoHit = 1;
	}
	/* easy mode damps the bike's spin while both wheels are in the air */
	if (b->easy && !b->crashed && normal[0] == 0 && normal[1] == 0)
	{
		double w = ((b->v[1][0] - b->v[0][0]) * -uy + (b->v[1][1] - b->v[0][1]) * ux) * 20;
		f[1][0] += uy * w; f[1][1] -= ux * w;
		f[0][0] -= uy * w; f[0][1] += ux * w;
	}
	for (int i = 0; i < n; i++)
	{
		b->v[i][0] += f[i][0] / mass[i] * h;
		b->v[i][1] += f[i][1] / mass[i] * h;
	}
	/* engine on the rear wheel, brakes on both; held at the start means wheels locked */
	if (throttle && b->spin[0] * WHEEL_R < b->vmax)
		b->spin[0] += b->torque * h / WHEEL_I;
	for (int w = 0; w < 2; w++)
	{
		double s = b->held ? 1e9 : brake ? (w ? BRAKE_T : BRAKE_T * 0.7) * h / WHEEL_I : 0.02 * h;
		b->spin[w] = fabs(b->spin[w]) <= s ? 0 : b->spin[w] - copysign(s, b->spin[w]);
	}
	/* friction: an impulse that cancels the slip of the contact, limited by the normal force */
	for (int i = 0; i < n; i++)
	{
		if (normal[i] <= 0) continue;
		double tx = cn[i][1], ty = -cn[i][0], vt = b->v[i][0] * tx + b->v[i][1] * ty;
		double slip = (i < 2 ? b->spin[i] * WHEEL_R : 0) - vt;
		double J = slip / (1 / mass[i] + (i < 2 ? WHEEL_R * WHEEL_R / WHEEL_I : 0)), lim = MU * normal[i] * h;
		J = J > lim ? lim : (J < -lim ? -lim : J);
		b->v[i][0] += tx * J / mass[i];
		b->v[i][1] += ty * J / mass[i];
		if (i < 2 && !b->held) b->spin[i] -= J * WHEEL_R / WHEEL_I;
	}
	/* move, then hold the bike's shape (and the rider's bones after a crash) */
	double old[NP][2];
	for (int i = 0; i < n; i++)
	{
		old[i][0] = b->p[i][0];
		old[i][1] = b->p[i][1];
		b->p[i][0] += b->v[i][0] * h;
		b->p[i][1] += b->v[i][1] * h;
	}
	if (b->gateX > 0 && b->held && b->p[1][0] > b->gateX - WHEEL_R)
		b->p[1][0] = b->gateX - WHEEL_R;
	for (int k = 0; k < ITERS; k++)
	{
		for (int i = 0; i < NB; i++)
			for (int j = i + 1; j < NB; j++)
				Project(b, i, j, b->rest[i][j]);
		if (b->crashed)
			for (int j = 0; j < NBONES; j++)
				Project(b, bones[j][0], bones[j][1], b->rest[bones[j][0]][bones[j][1]]);
	}
	for (int i = 0; i < n; i++)
	{
		double damp = i >= NB ? 1 / (1 + b->damp * h) : 1;
		b->v[i][0] = (b->p[i][0] - old[i][0]) / h * damp;
		b->v[i][1] = (b->p[i][1] - old[i][1]) / h * damp;
	}
	if (b->crashed) return;
	/* the rider rides along; the head or torso touching the ground is a crash */
	PoseRider(b, h);
	double nx, ny;
	for (int i = NB; i < NP; i++)
	{
		if (Ground(t, b->p[i][0], b->p[i][1], radius[i], &nx, &ny) <= 0) continue;
		b->riderHit = 1;
		if (i == 5 || i == 6) b->torsoHit = 1;
		if ((i >= 5 && i <= 7) && !b->finished) b->crashed = 1;
	}
	if (b->crashed)
		for (int j = 0; j < NBONES; j++)
		{
			int a = bones[j][0], c = bones[j][1];
			b->rest[a][c] = hypot(b->p[a][0] - b->p[c][0], b->p[a][1] - b->p[c][1]);
		}
}

void MadSkillsPhysics_Step(void *bike, float timesliceToRender, float xLean, float yLean, int isThrottling, int isBraking)
{
	Bike *b = bike;
	if (timesliceToRender <= 0) return;
	/* fixed sub-steps: the same time slice always gives the same motion */
	int steps = (int)ceil(timesliceToRender / SUBSTEP - 1e-6);
	double h = (double)timesliceToRender / steps;
	int throttle = isThrottling && !b->crashed && !b->finished;
	if (throttle) b->held = 0;
	double leanX = b->crashed ? 0 : fmax(-1, fmin(1, xLean));
	b->riderHit = b->torsoHit = 0;
	b->stress[0] = b->stress[1] = 0;
	for (int s = 0; s < steps; s++)
	{
		b->lean += (leanX - b->lean) * fmin(1, 8 * h);
		b->leanY += (fmax(-1, fmin(1, yLean)) - b->leanY) * fmin(1, 8 * h);
		SubStep(b, h, leanX, throttle, isBraking && !b->crashed);
	}
}

void MadSkillsPhysics_GetParticlePositions(void *bike, int length, float *positions, int *hasCrashed,
	float *rearWheelAngVel, float *frontWheelAngVel, float *rearWheelTrackPenetration, float *frontWheelTrackPenetration,
	int *usesRocket, int *riderCollision, int *riderTorsoCollision, float *rearWheelMaxStress, float *frontWheelMaxStress)
{
	Bike *b = bike;
	for (int k = 0; k < length && k < NP * 3; k++)
		positions[k] = (float)(k % 3 == 2 ? b->z : b->p[k / 3][k % 3]);
	*hasCrashed = b->crashed;
	*rearWheelAngVel = (float)b->spin[0];
	*frontWheelAngVel = (float)b->spin[1];
	*rearWheelTrackPenetration = (float)b->pen[0];
	*frontWheelTrackPenetration = (float)b->pen[1];
	*usesRocket = b->rocketTime < b->rocketT0 + b->rocketT1;
	*riderCollision = b->riderHit;
	*riderTorsoCollision = b->torsoHit;
	*rearWheelMaxStress = (float)b->stress[0];
	*frontWheelMaxStress = (float)b->stress[1];
}

void MadSkillsPhysics_SetRiderDamp(void *bike, float damp)
{
	((Bike *)bike)->damp = damp < 0 ? 0 : damp;
}

void MadSkillsPhysics_CrossedFinishLine(void *bike)
{
	/* past the line the engine is cut and the rider can no longer crash */
	((Bike *)bike)->finished = 1;
}

void MadSkillsPhysics_UseRocket(void *bike, float initialMagnitude, float initialDuration, float boostMagnitude, float boostDuration)
{
	Bike *b = bike;
	b->rocketTime = 0;
	b->rocketF0 = initialMagnitude;
	b->rocketT0 = initialDuration;
	b->rocketF1 = boostMagnitude;
	b->rocketT1 = boostDuration;
}

void MadSkillsPhysics_PrintParticleState(void *bike, float x, float y, float z)
{
	Bike *b = bike;
	printf("bike crashed=%d finished=%d spin=%.3f,%.3f pen=%.3f,%.3f rocket=%.2f\n", b->crashed, b->finished,
		b->spin[0], b->spin[1], b->pen[0], b->pen[1], b->rocketTime);
	for (int i = 0; i < NP; i++)
		printf("particle %d: %.4f %.4f %.4f vel %.4f %.4f\n", i, b->p[i][0] - x, b->p[i][1] - y, b->z - z, b->v[i][0], b->v[i][1]);
	fflush(stdout);
}
